using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// What a character's three-panel sheet is drawn from: the Look text alone, a starter image of the
/// character, or another character's sheet as a guide for drawing style and layout. A starter on
/// disk is the source while there is one, so another character's sheet is only offered without it.
/// </summary>
public static class SheetSourceChoice
{
    /// <summary>Makes the image the sheet's starter, the picture it is drawn from; null clears the starter.</summary>
    public static void SetStarter(CharacterSheet sheet, Guid? mediaItemID) =>
        sheet.StarterMediaItemID = mediaItemID;

    /// <summary>
    /// Whether the sheet may be started from another character's sheet: only while it has no
    /// starter image on disk, since a starter is what the sheet is drawn from then.
    /// </summary>
    public static bool IsOffered(CharacterSheet sheet, IEnumerable<MediaItem> rows) =>
        sheet.StarterMediaItemID is not { } starterID || ReferenceImageFiles.OnDisk(rows, starterID) is null;

    /// <summary>
    /// Starts the sheet from the sheet of the character <paramref name="ownerID"/>, as a guide; that
    /// sheet is not changed. Nothing changes while the choice is not offered.
    /// </summary>
    public static void Set(CharacterSheet sheet, IEnumerable<MediaItem> rows, Guid ownerID)
    {
        if (IsOffered(sheet, rows))
        {
            sheet.SheetSourceCharacterSheetID = ownerID;
        }
    }

    /// <summary>Goes back to drawing the sheet from its Look text: no other character's sheet guides it.</summary>
    public static void Clear(CharacterSheet sheet) =>
        sheet.SheetSourceCharacterSheetID = null;

    /// <summary>
    /// The other character's sheet the sheet is started from, with its image; null when none is
    /// chosen, when the choice is not offered, or when that character or its sheet image on disk is
    /// gone, and then the sheet is drawn from its Look text.
    /// </summary>
    public static SheetSourceCandidate? Saved(Storyboard storyboard, CharacterSheet sheet, IEnumerable<MediaItem> rows) =>
        sheet.SheetSourceCharacterSheetID is { } ownerID && IsOffered(sheet, rows)
            ? SheetRedrawComposer.Candidates(storyboard, sheet, rows)
                .FirstOrDefault(candidate => candidate.CharacterSheetID == ownerID)
            : null;
}
