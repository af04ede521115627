using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Which of a character's images an on-style image is: their three-panel sheet, or their starter.</summary>
public enum StarterSourceKind
{
    /// <summary>The character's three-panel sheet.</summary>
    Sheet,

    /// <summary>The starter image the character's sheet is drawn from.</summary>
    Starter,
}

/// <summary>
/// Another character's image, already in the storyboard's style, that a character's starter can be
/// drawn from: whose image it is, which of their images, the image, and its file name.
/// </summary>
/// <param name="CharacterSheetID">The character whose image it is.</param>
/// <param name="Kind">Whether it is their sheet or their starter.</param>
/// <param name="MediaItemID">The image.</param>
/// <param name="FileName">The image's file name, as the prompt names it.</param>
public sealed record StarterSourceCandidate(Guid CharacterSheetID, StarterSourceKind Kind, Guid MediaItemID, string FileName);

/// <summary>
/// Writes the prompt that draws a character's starter image from another character's image that
/// is already in the storyboard's style: the other image gives the drawing style only, and the
/// character's Look gives the person. The result is picked as the character's starter, so their
/// sheet is drawn in the same style as the others.
/// </summary>
public static class StarterFromImageComposer
{
    /// <summary>
    /// The images the starter can be drawn from: every other character's sheet image on disk, then
    /// every other character's starter image on disk, each in the storyboard's order.
    /// </summary>
    public static IReadOnlyList<StarterSourceCandidate> Candidates(Storyboard storyboard, CharacterSheet sheet,
        IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();
        var others = storyboard.CharacterSheets.Where(other => other._id != sheet._id).ToList();

        return others
            .Select(other => Candidate(rowList, other, StarterSourceKind.Sheet, other.ReferenceMediaItemID))
            .Concat(others.Select(other => Candidate(rowList, other, StarterSourceKind.Starter, other.StarterMediaItemID)))
            .OfType<StarterSourceCandidate>()
            .ToList();
    }

    /// <summary>
    /// The starter prompt for the sheet from <paramref name="source"/>: the house style word for
    /// word, one picture of the character alone in the drawing style of the attached image without
    /// copying the person in it, the Look and accent that give the person, and the style reference
    /// where the Base prompt has a house style. The image to take the style from is attached first,
    /// named by its owner, then the style reference.
    /// </summary>
    public static SheetRedrawPrompt Compose(Storyboard storyboard, CharacterSheet sheet, StarterSourceCandidate source,
        IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();
        var owner = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == source.CharacterSheetID);
        var kindWord = source.Kind == StarterSourceKind.Sheet ? "character sheet" : "picture";

        var guide = FixUpPromptComposer.Attachment(rowList, source.MediaItemID, owner?.Name.Trim() ?? "",
            PromptAttachmentKind.Character, source.CharacterSheetID);
        var attachments = new List<PromptAttachment> { guide };

        var draw = new List<string>
        {
            $"Draw a new character in the drawing style of the attached {kindWord} ({guide.FileName}).",
            "Keep its line, colour and shading only. Do not copy the person in it: the new character has their own face, hair, build, clothes and colours.",
            "One picture of the new character alone: full body from the front, standing, on a plain gray background. No text or labels.",
        };

        var person = CharacterSheetPromptComposer.NewCharacter(sheet);
        var style = CharacterSheetPromptComposer.StyleReferenceLine(storyboard, rowList, attachments);

        var text = CharacterSheetPromptComposer.Join(storyboard,
            [string.Join("\n", draw), person, style], null);

        return new SheetRedrawPrompt(text, attachments);
    }

    /// <summary>The character's image as a candidate, while it is linked and on disk; otherwise null.</summary>
    private static StarterSourceCandidate? Candidate(IReadOnlyCollection<MediaItem> rows, CharacterSheet owner,
        StarterSourceKind kind, Guid? mediaItemID) =>
        mediaItemID is { } id && ReferenceImageFiles.OnDisk(rows, id) is { } row
            ? new StarterSourceCandidate(owner._id, kind, id, ReferenceImageFiles.NameOf(row))
            : null;
}
