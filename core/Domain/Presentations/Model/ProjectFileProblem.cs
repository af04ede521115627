namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>
/// A file of the project that could not be read, and why, so the presentation page can name it and
/// offer to reveal it, read it again or ask the agent to fix it.
/// </summary>
public sealed class ProjectFileProblem
{
    /// <summary>The file's path relative to the storyboard's bin folder, as it is stored.</summary>
    public string File { get; set; } = "";

    /// <summary>The file as a person would call it, such as "the storyboard".</summary>
    public string FileForPeople { get; set; } = "";

    /// <summary>What went wrong reading it, in a sentence.</summary>
    public string Message { get; set; } = "";
}
