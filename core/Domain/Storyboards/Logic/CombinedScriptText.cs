using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The narration run together, as the voice reads it: the shots' narration in board order, joined
/// into one paragraph for each unbroken stretch of a scene, each paragraph under the time in the
/// cut where its voice starts.
/// </summary>
public static class CombinedScriptText
{
    /// <summary>
    /// The combined script: for each stretch of adjacent shots of one scene that has any
    /// narration, a line with the start time of its first narrated shot, then the stretch's
    /// narration (trimmed, blank ones left out) joined by spaces; stretches are parted by a blank
    /// line. Empty when no shot has narration.
    /// </summary>
    public static string Of(Storyboard storyboard)
    {
        var paragraphs = new List<string>();
        int? scene = null;
        double start = 0;
        var narration = new List<string>();

        foreach (var keyframe in storyboard.Keyframes.OrderBy(keyframe => keyframe.Sequence))
        {
            // A new scene closes the stretch before it.
            if (keyframe.SceneNumber != scene)
            {
                Close();
                scene = keyframe.SceneNumber;
            }

            if (string.IsNullOrWhiteSpace(keyframe.Narration))
            {
                continue;
            }

            if (narration.Count == 0)
            {
                start = RunningTime.StartOf(storyboard, keyframe);
            }

            narration.Add(keyframe.Narration.Trim());
        }

        Close();

        return string.Join("\n\n", paragraphs);

        void Close()
        {
            if (narration.Count > 0)
            {
                paragraphs.Add(RunningTime.Format(start) + "\n" + string.Join(" ", narration));
                narration.Clear();
            }
        }
    }
}
