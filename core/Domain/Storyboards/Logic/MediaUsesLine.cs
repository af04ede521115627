using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The line a delete confirmation shows to say where in the storyboard the files about to go are
/// used, so the producer knows which cards will lose their image.
/// </summary>
public static class MediaUsesLine
{
    /// <summary>
    /// "Used on Shot 1, Anna and the style reference.": every card, in board order, with a slot
    /// holding one of the media rows, and the style reference where it is one of them; null when
    /// none of them is used.
    /// </summary>
    public static string? For(Storyboard storyboard, IReadOnlyList<Guid> mediaIDs)
    {
        var ids = mediaIDs.ToHashSet();
        var uses = PictureStamps.Of(storyboard)
            .Where(record => SlotsOf(storyboard, record).Any(slot => slot is { } id && ids.Contains(id)))
            .Select(record => record.Label)
            .Distinct()
            .ToList();
        if (storyboard.BasePrompt.StyleReferenceMediaItemID is { } style && ids.Contains(style))
        {
            uses.Add("the style reference");
        }
        return uses.Count == 0 ? null : "Used on " + JoinWithAnd(uses) + ".";
    }

    /// <summary>
    /// Every media slot of a card: its picture, and for a shot its end image, its file and the
    /// card's frame, and for a character the starter image the sheet is drawn from.
    /// </summary>
    private static IEnumerable<Guid?> SlotsOf(Storyboard storyboard, PictureRecord record)
    {
        yield return record.PictureID;
        if (record.Kind == PictureRecordKind.Start
            && storyboard.Keyframes.FirstOrDefault(shot => shot._id == record.ID) is { } keyframe)
        {
            yield return keyframe.EndImageMediaItemID;
            yield return keyframe.AssetMediaItemID;
            yield return keyframe.CardImageMediaItemID;
        }
        if (record.Kind == PictureRecordKind.CharacterSheet
            && storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == record.ID) is { } character)
        {
            yield return character.StarterMediaItemID;
        }
    }

    private static string JoinWithAnd(IReadOnlyList<string> names) =>
        names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
}
