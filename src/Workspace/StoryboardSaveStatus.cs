using TELTATRO.VideoProducerContext.Blick.Components;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

/// <summary>
/// The save status the host shows above a storyboard chat pane: the save state, when it was saved, and the error text.
/// </summary>
/// <param name="State">The save state.</param>
/// <param name="SavedAt">When the state is saved, the save time; otherwise null.</param>
/// <param name="ErrorText">When the state is an error, its text; otherwise null.</param>
public sealed record StoryboardSaveStatus(SaveState State, DateTimeOffset? SavedAt, string? ErrorText);
