using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The file names of a shot's start and end images, as its prompt names them; null where there is none.</summary>
public sealed record KeyframeImageNames(string? Start, string? End);

/// <summary>Composes the prompts a shot is made from.</summary>
public static class KeyframePromptComposer
{
    /// <summary>
    /// The shot's prompt with its frames: the base prompt word for word, what the shot shows, and
    /// the files of its start and end images, each block apart. An empty base prompt leaves the
    /// shot's words first.
    /// </summary>
    public static string Compose(Storyboard storyboard, Keyframe shot, KeyframeImageNames images)
    {
        var blocks = new[]
            {
                BasePromptComposer.Compose(storyboard.BasePrompt),
                shot.Prompt.Trim(),
                Frames(images),
            }
            .Where(block => block.Length > 0);

        return string.Join("\n\n", blocks);
    }

    /// <summary>
    /// The shot's video prompt: the base prompt's style word for word, what the shot shows, its
    /// motion, camera movement (the base prompt's where the shot has none) and the seconds the clip
    /// is asked for, the files of its start and end images, the project's extra lines, and what the
    /// video must avoid, music of any kind always among it; each block apart. Its sound wording is
    /// taken out, and the sounds it named are kept with it, as are the sentences that still speak
    /// of music, for the writer to check.
    /// </summary>
    public static SoundSafePrompt ComposeVideo(Storyboard storyboard, Keyframe shot, KeyframeImageNames images,
        IReadOnlyList<string>? extraPromptLines)
    {
        var basePrompt = storyboard.BasePrompt;
        var camera = string.IsNullOrWhiteSpace(shot.CameraMovement)
            ? basePrompt.CameraControl.Movement
            : shot.CameraMovement;
        var seconds = GenerationLength.Of(shot, basePrompt);

        var clip = new[]
            {
                Labelled("Motion", shot.Motion),
                Labelled("Camera movement", camera),
                seconds > 0
                    ? "Length: " + seconds.ToString("0.##", CultureInfo.InvariantCulture)
                        + (seconds == 1 ? " second." : " seconds.")
                    : "",
            }
            .Where(line => line.Length > 0);

        var blocks = new[]
            {
                basePrompt.Style.Trim(),
                shot.Prompt.Trim(),
                string.Join("\n", clip),
                Frames(images),
                string.Join("\n", (extraPromptLines ?? []).Select(line => line.Trim()).Where(line => line.Length > 0)),
            }
            .Where(block => block.Length > 0);

        var finished = VideoPromptSound.Finish(string.Join("\n\n", blocks));

        // The avoid line is added after the music check, so its own "music of any kind" is never
        // flagged.
        var avoid = new[] { basePrompt.Negative.Trim().TrimEnd('.').Trim(), "music of any kind" }
            .Where(item => item.Length > 0);
        var text = string.Join("\n\n",
            new[] { finished.Text, "Avoid: " + string.Join("; ", avoid) + "." }.Where(block => block.Length > 0));

        return finished with { Text = text, Flagged = VideoPromptSound.MusicMentions(finished.Text) };
    }

    /// <summary>The start and end image lines, each where its file is named; empty with neither.</summary>
    private static string Frames(KeyframeImageNames images)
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

        return string.Join("\n", frames);
    }

    /// <summary>The field as a labelled sentence, such as "Motion: leaves drift."; empty where the field is blank.</summary>
    private static string Labelled(string label, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var words = text.Trim();
        return label + ": " + (words.EndsWith('.') || words.EndsWith('!') || words.EndsWith('?') ? words : words + ".");
    }
}
