namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Who and where a shot shows, as a row of the next step's link list holds it: a character and
/// perhaps one of their outfits, and a location; each null for none.
/// </summary>
/// <param name="CharacterSheetID">The character on screen, or null for nobody.</param>
/// <param name="CharacterVariantID">The outfit they wear, or null for their main look.</param>
/// <param name="LocationID">The place the shot is set in, or null for none.</param>
public sealed record LinkGuess(Guid? CharacterSheetID, Guid? CharacterVariantID, Guid? LocationID)
{
    /// <summary>Whether the row names nobody, no outfit and no place.</summary>
    public bool IsEmpty => CharacterSheetID is null && CharacterVariantID is null && LocationID is null;
}
