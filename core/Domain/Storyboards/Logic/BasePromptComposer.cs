using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptSentences;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Writes a base prompt out as the one block of text it stands for.</summary>
public static class BasePromptComposer
{
    /// <summary>
    /// The base prompt as text: the style word for word; the subject, action, setting, lighting and
    /// mood, each on its labelled line; the camera settings; what the image must not contain; and
    /// the project's extra lines, each block apart. Blank fields are left out, so a base prompt with
    /// nothing written and no extra lines gives an empty string.
    /// </summary>
    public static string Compose(BasePrompt basePrompt, IReadOnlyList<string>? extraPromptLines = null)
    {
        var camera = basePrompt.CameraControl;

        var blocks = new[]
        {
            basePrompt.Style.Trim(),
            Lines(
                Labelled("Subject", basePrompt.Subject),
                Labelled("Action", basePrompt.Action),
                Labelled("Setting", basePrompt.Setting),
                Labelled("Lighting", basePrompt.Lighting),
                Labelled("Mood", basePrompt.Mood)),
            Lines(
                Labelled("Shot type", camera.ShotType),
                Labelled("Angle", camera.Angle),
                Labelled("Movement", camera.Movement),
                Labelled("Lens", camera.Lens)),
            Labelled("Avoid", basePrompt.Negative),
            Lines([.. (extraPromptLines ?? []).Select(line => line.Trim())]),
        };

        return string.Join("\n\n", blocks.Where(block => block.Length > 0));
    }

    /// <summary>The non-empty lines, one to a line.</summary>
    private static string Lines(params string[] lines) =>
        string.Join("\n", lines.Where(line => line.Length > 0));
}
