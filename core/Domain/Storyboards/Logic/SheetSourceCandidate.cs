namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Another character's sheet that a character's sheet can be started from: whose sheet it is, and
/// its image. Two candidates for the same sheet and image are equal, so a list read again finds the
/// same one.
/// </summary>
public sealed record SheetSourceCandidate(Guid CharacterSheetID, Guid MediaItemID);
