namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// A person in a shot: which character sheet they are drawn from and, when the shot ties them to
/// one of that character's outfits, which outfit.
/// </summary>
/// <param name="CharacterSheetID">The character's sheet.</param>
/// <param name="CharacterVariantID">The outfit they wear, or null for the character's main sheet.</param>
public sealed record KeyframeCharacter(Guid CharacterSheetID, Guid? CharacterVariantID = null);
