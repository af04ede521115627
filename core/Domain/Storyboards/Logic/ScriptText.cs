using System.Text;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The script as the Script tab's Breakdown view lays it out: a heading for each scene, and under
/// it each shot's line, cues, narration and overlay, so the whole can be read or copied as text.
/// </summary>
public static class ScriptText
{
    /// <summary>
    /// The whole script as text: scene by scene (<see cref="SceneGroups"/>), each scene's heading,
    /// then one block per shot. Blocks and scenes are parted by a blank line; blank fields are
    /// left out.
    /// </summary>
    public static string Of(Storyboard storyboard)
    {
        var scenes = new List<string>();

        foreach (var group in SceneGroups.Of(storyboard.Keyframes))
        {
            var blocks = new List<string> { SceneHeading(storyboard, group.SceneNumber) };

            foreach (var keyframe in group.Keyframes)
            {
                var lines = new List<string> { ShotLine(storyboard, keyframe) };

                if (!string.IsNullOrWhiteSpace(keyframe.CueIn))
                {
                    lines.Add("Cue in: " + keyframe.CueIn.Trim());
                }

                if (!string.IsNullOrWhiteSpace(keyframe.CueOut))
                {
                    lines.Add("Cue out: " + keyframe.CueOut.Trim());
                }

                if (!string.IsNullOrWhiteSpace(keyframe.Narration))
                {
                    lines.Add(keyframe.Narration.Trim());
                }

                if (!string.IsNullOrWhiteSpace(keyframe.Overlay))
                {
                    lines.Add("Overlay: " + keyframe.Overlay.Trim());
                }

                blocks.Add(string.Join("\n", lines));
            }

            scenes.Add(string.Join("\n\n", blocks));
        }

        return string.Join("\n\n", scenes);
    }

    /// <summary>
    /// The heading a scene's shots sit under: its record's heading ("Scene 3 · Title"), or
    /// "Scene 3" while the number has no record.
    /// </summary>
    public static string SceneHeading(Storyboard storyboard, int sceneNumber) =>
        SceneRecords.Find(storyboard, sceneNumber) is { } scene
            ? SceneRecords.Heading(scene)
            : $"Scene {sceneNumber}";

    /// <summary>
    /// A shot's label in the script: its number, where it starts in the cut, and its title when it
    /// has one, such as "Shot 3 · 0:12 · The door opens".
    /// </summary>
    public static string ShotLine(Storyboard storyboard, Keyframe keyframe)
    {
        var line = new StringBuilder()
            .Append("Shot ")
            .Append(keyframe.ShotName())
            .Append(" · ")
            .Append(RunningTime.Format(RunningTime.StartOf(storyboard, keyframe)));

        if (!string.IsNullOrWhiteSpace(keyframe.Title))
        {
            line.Append(" · ").Append(keyframe.Title.Trim());
        }

        return line.ToString();
    }
}
