using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The prompt-lines source for an application that did not supply one: no project has extra lines,
/// so prompts are composed from the storyboard alone.
/// </summary>
public sealed class NoStoryboardPromptLines : IStoryboardPromptLinesSource
{
    /// <summary>An empty list for every project.</summary>
    public Task<IReadOnlyList<string>> For(Guid projectID) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
