using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a character's three-panel sheet is drawn from.</summary>
public static class SheetSourceChoice
{
    /// <summary>Makes the image the sheet's starter, the picture it is drawn from; null clears the starter.</summary>
    public static void SetStarter(CharacterSheet sheet, Guid? mediaItemID) =>
        sheet.StarterMediaItemID = mediaItemID;
}
