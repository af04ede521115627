using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Blick.Display;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// One scene's run of adjacent keyframes, the unit the timeline lays out and
/// reorders along its route. Derived from the route-ordered keyframes by
/// breaking wherever an adjacent keyframe belongs to another
/// scene — so `Keyframes` is non-empty and never crosses a scene boundary, and a
/// scene can appear as several runs.
/// </summary>
public sealed record SceneRun(
    int SceneNumber,
    IReadOnlyList<Keyframe> Keyframes)
{
    /// <summary>This run's footage — the sum of its clips' seconds.</summary>
    public double Seconds => Keyframes.Sum(keyframe => keyframe.DurationSeconds);
}

/// <summary>
/// Splits the keyframes into runs of adjacent keyframes of one scene and reads out their footage.
/// </summary>
public static class SceneRuns
{
    /// <summary>
    /// The storyboard's keyframes — already in route order — broken into one `<see cref="SceneRun"/>`
    /// per unbroken stretch of a single scene.
    /// </summary>
    public static IReadOnlyList<SceneRun> Of(IReadOnlyList<Keyframe> orderedKeyframes)
    {
        // Input must already be in route order, since runs break only on adjacency. Scenes 1, 1,
        // 2, 1 give three runs: [1, 1], [2], [1]. Empty input gives no runs.
        var runs = new List<SceneRun>();
        var run = new List<Keyframe>();
        foreach (var keyframe in orderedKeyframes)
        {
            // The count check lets the first keyframe start a run. Comparing against the run's
            // first keyframe is enough because every keyframe in a run shares its scene.
            if (run.Count > 0 && run[0].SceneNumber != keyframe.SceneNumber)
            {
                runs.Add(new SceneRun(run[0].SceneNumber, run));
                // A new list is started instead of clearing the old one, which the SceneRun just
                // added still holds.
                run = [];
            }
            run.Add(keyframe);
        }
        // Adds the last run, which no scene change follows to close it.
        if (run.Count > 0)
        {
            runs.Add(new SceneRun(run[0].SceneNumber, run));
        }
        return runs;
    }

    /// <summary>
    /// The scene's whole footage — the seconds of every keyframe of the scene,
    /// wherever in the storyboard it lies.
    /// </summary>
    public static double SceneSeconds(IReadOnlyList<Keyframe> keyframes, int sceneNumber) =>
        SceneGroups.Of(keyframes)
            .Where(group => group.SceneNumber == sceneNumber)
            .SelectMany(group => group.Keyframes)
            .Sum(keyframe => keyframe.DurationSeconds);

    /// <summary>
    /// True when the scene has more than one run, so its readout reads
    /// "X of Y" rather than a bare total.
    /// </summary>
    public static bool Continues(IReadOnlyList<SceneRun> runs, int sceneNumber) =>
        runs.Count(run => run.SceneNumber == sceneNumber) > 1;

    /// <summary>
    /// The scene's footage as its readout names it: the bare total when the
    /// scene is one run, "X of Y" of the whole when it continues as several.
    /// </summary>
    public static string SecondsText(IReadOnlyList<SceneRun> runs, IReadOnlyList<Keyframe> keyframes, SceneRun run) =>
        Continues(runs, run.SceneNumber)
            ? $"{Seconds.Format(run.Seconds)[..^2]} of {Seconds.Format(SceneSeconds(keyframes, run.SceneNumber))}"
            : Seconds.Format(run.Seconds);
}
