namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// A thing in a shot: which prop it is and, when the shot shows it in one of its states, which
/// state.
/// </summary>
/// <param name="PropID">The prop.</param>
/// <param name="PropStateID">The state it is shown in, or null for the prop's main look.</param>
public sealed record KeyframeProp(Guid PropID, Guid? PropStateID = null);
