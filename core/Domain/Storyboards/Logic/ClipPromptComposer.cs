using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptSentences;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Composes a scene's clip prompt: the one prompt its keyframes are made into a clip from.</summary>
public static class ClipPromptComposer
{
    /// <summary>The scene's saved clip prompt, or null while the scene has none.</summary>
    public static ClipPrompt? For(Storyboard storyboard, int sceneNumber) =>
        storyboard.ClipPrompts.FirstOrDefault(prompt => prompt.SceneNumber == sceneNumber);

    /// <summary>
    /// The clip prompt as text: the base prompt; each keyframe's words in board order with its
    /// seconds; the scene's motion, camera movement and transition; how long the clip runs (the
    /// prompt's own positive length, else the keyframes' total); and the notes, each block apart.
    /// Blank parts are left out.
    /// </summary>
    public static string Compose(Storyboard storyboard, ClipGroup clip)
    {
        var prompt = For(storyboard, clip.SceneNumber);

        var keyframes = clip.Keyframes
            .Where(keyframe => !string.IsNullOrWhiteSpace(keyframe.Prompt))
            .Select(keyframe => $"Keyframe {keyframe.Sequence} ({SecondsText(keyframe.DurationSeconds)}): "
                + EndSentence(keyframe.Prompt.Trim()));

        var blocks = new[]
        {
            BasePromptComposer.Compose(storyboard.BasePrompt),
            string.Join("\n", keyframes),
            string.Join("\n", new[]
            {
                Labelled("Motion", prompt?.Motion),
                Labelled("Camera movement", prompt?.CameraMovement),
                Labelled("Transition", prompt?.Transition),
                "Duration: " + SecondsText(prompt?.DurationSeconds is > 0 and var own ? own : clip.TotalSeconds) + ".",
            }.Where(line => line.Length > 0)),
            prompt?.Notes.Trim() ?? "",
        };

        return string.Join("\n\n", blocks.Where(block => block.Length > 0));
    }

    /// <summary>Seconds as the prompt says them, such as "2.5 seconds" or "1 second".</summary>
    private static string SecondsText(double seconds) =>
        seconds.ToString("0.##", CultureInfo.InvariantCulture) + (seconds == 1 ? " second" : " seconds");
}
