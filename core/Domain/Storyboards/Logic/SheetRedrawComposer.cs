using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// A redraw prompt: the words to paste, and the images to attach with them, the image to redraw
/// from first, such as another character's sheet.
/// </summary>
public sealed record SheetRedrawPrompt(string Text, IReadOnlyList<PromptAttachment> Attachments);

/// <summary>
/// Writes the prompt that starts a character's sheet from another character's sheet: the other
/// sheet is redrawn for its drawing style and layout only, and the character's Look gives the
/// person.
/// </summary>
public static class SheetRedrawComposer
{
    /// <summary>What the image tool is told the other character's sheet is.</summary>
    private const string SheetLabel = "character sheet";

    /// <summary>
    /// The other characters' sheets the sheet can be started from, in the storyboard's order: every
    /// other character whose sheet image is on disk.
    /// </summary>
    public static IReadOnlyList<SheetSourceCandidate> Candidates(Storyboard storyboard, CharacterSheet sheet,
        IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();

        return storyboard.CharacterSheets
            .Where(other => other._id != sheet._id)
            .Select(other => other.ReferenceMediaItemID is { } imageID && ReferenceImageFiles.OnDisk(rowList, imageID) is not null
                ? new SheetSourceCandidate(other._id, imageID)
                : null)
            .OfType<SheetSourceCandidate>()
            .ToList();
    }

    /// <summary>
    /// Whether the sheet is made from text alone: no other character's sheet guides it, it has no
    /// starter image on disk and the Base prompt has no house style, so it takes the image tool's own
    /// style.
    /// </summary>
    public static bool IsTextOnly(Storyboard storyboard, CharacterSheet sheet, IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();

        return SheetSourceChoice.Saved(storyboard, sheet, rowList) is null
            && (sheet.StarterMediaItemID is not { } starterID || ReferenceImageFiles.OnDisk(rowList, starterID) is null)
            && !CharacterSheetPromptComposer.IsStyled(storyboard.BasePrompt);
    }

    /// <summary>
    /// The redraw prompt for the sheet from <paramref name="source"/>: the house style word for word,
    /// the other sheet to redraw for its style and layout with a new person, the Look and accent that
    /// give that person, the style reference where the Base prompt has a house style, and the
    /// project's extra lines. The other sheet is attached first, then the style reference.
    /// </summary>
    public static SheetRedrawPrompt Compose(Storyboard storyboard, CharacterSheet sheet, SheetSourceCandidate source,
        IEnumerable<MediaItem> rows, IReadOnlyList<string>? extraPromptLines)
    {
        var rowList = rows.ToList();
        var owner = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == source.CharacterSheetID);
        var ownerName = owner is null || string.IsNullOrWhiteSpace(owner.Name) ? "Unnamed character" : owner.Name.Trim();

        var guide = FixUpPromptComposer.Attachment(rowList, source.MediaItemID, ownerName + "'s sheet", PromptAttachmentKind.Image,
            source.CharacterSheetID);
        var attachments = new List<PromptAttachment> { guide };

        var redraw = new List<string>
        {
            (guide.FileName.Length == 0
                ? $"Redraw the attached {SheetLabel}"
                : $"Redraw the attached {SheetLabel} ({guide.FileName})")
                + " as the sheet of a different character.",
            "Keep its drawing style and its layout: the same three panels side by side on a plain gray background, "
                + "the same poses and framing, the front panel headless and the close-up the only panel that shows the face.",
            "Do not copy the person in it: give the new character their own face, hair, build, clothes and colours.",
        };

        var person = CharacterSheetPromptComposer.NewCharacter(sheet);
        var style = CharacterSheetPromptComposer.StyleReferenceLine(storyboard, rowList, attachments);

        var text = CharacterSheetPromptComposer.Join(storyboard,
            [string.Join("\n", redraw), person, style], extraPromptLines);

        return new SheetRedrawPrompt(text, attachments);
    }
}
