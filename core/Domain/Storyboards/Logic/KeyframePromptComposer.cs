using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The file names of a shot's start and end images, as its prompt names them; null where there is none.</summary>
public sealed record KeyframeImageNames(string? Start, string? End);

/// <summary>Composes the prompts a shot is made from.</summary>
public static class KeyframePromptComposer
{
    /// <summary>
    /// The shot's video prompt: the base prompt's style word for word, what the shot shows, the
    /// files of its start and end images, and the project's extra lines, each block apart. Its
    /// sound wording is taken out, and the sounds it named are kept with it.
    /// </summary>
    public static SoundSafePrompt ComposeVideo(Storyboard storyboard, Keyframe shot, KeyframeImageNames images,
        IReadOnlyList<string>? extraPromptLines)
    {
        var frames = new List<string>();

        if (!string.IsNullOrWhiteSpace(images.Start))
        {
            frames.Add("Start image: " + images.Start.Trim());
        }

        if (!string.IsNullOrWhiteSpace(images.End))
        {
            frames.Add("End image: " + images.End.Trim());
        }

        var blocks = new[]
            {
                storyboard.BasePrompt.Style.Trim(),
                shot.Prompt.Trim(),
                string.Join("\n", frames),
                string.Join("\n", (extraPromptLines ?? []).Select(line => line.Trim()).Where(line => line.Length > 0)),
            }
            .Where(block => block.Length > 0);

        return VideoPromptSound.Finish(string.Join("\n\n", blocks));
    }
}
