namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards;

/// <summary>
/// Lines the application adds to every prompt of a project's storyboards, such as the brand's
/// wording, so the plug-in composes them in without knowing where they come from.
/// </summary>
public interface IStoryboardPromptLinesSource
{
    /// <summary>The extra lines for the project, in order; none when it has none.</summary>
    Task<IReadOnlyList<string>> For(Guid projectID);
}
