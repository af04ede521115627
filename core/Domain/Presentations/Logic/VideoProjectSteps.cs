using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>
/// The steps of making a presentation's video: its own list once it has one, else the usual steps.
/// </summary>
public static class VideoProjectSteps
{
    private static readonly (string Title, string DoneWhen)[] Usual =
    [
        ("Write the brief", "The prospect, the purpose and the audience are written down."),
        ("Plan the story", "Every scene has its line on the storyboard's story."),
        ("Write the script", "Every shot has its narration."),
        ("Draw the storyboard", "Every keyframe has a picture."),
        ("Make the shots", "Every shot has its clip."),
        ("Edit the video", "The cut runs from start to end with sound."),
        ("Send it to the prospect", "The prospect has the video."),
    ];

    /// <summary>A new copy of the usual steps, none done.</summary>
    public static List<PresentationStep> Defaults() =>
        [.. Usual.Select(step => new PresentationStep { Title = step.Title, DoneWhen = step.DoneWhen })];

    /// <summary>The presentation's own steps, or the usual ones while it has none.</summary>
    public static IReadOnlyList<PresentationStep> For(Presentation presentation) =>
        presentation.Steps.Count > 0 ? presentation.Steps : Defaults();

    /// <summary>The first step in the list that is not done, or null when all are.</summary>
    public static PresentationStep? Next(Presentation presentation) =>
        For(presentation).FirstOrDefault(step => !step.IsDone);
}
