using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// Regroups <see cref="ClipGroup"/> scene groups along keyframe position for display.
///
/// A scene whose keyframes are not adjacent is rendered as multiple segment slots. Each slot keeps
/// its scene's <see cref="ClipGroup.SceneNumber"/> and carries the scene's over-limit flag. Scene
/// seconds are summed per scene.
///
/// This is a display regroup only; nothing is written back.
/// </summary>
public static class ClipBarSegments
{
    /// <summary>
    /// Keyframes must arrive in bar order, and a new segment starts wherever the scene number
    /// changes. Scenes 1, 1, 2, 1 give three segments: scene 1 with two keyframes, then scene 2,
    /// then scene 1 again. No keyframes give an empty list.
    /// </summary>
    public static IReadOnlyList<ClipGroup> Of(
        IReadOnlyList<Keyframe> orderedKeyframes,
        IReadOnlyList<ClipGroup> sceneGroups)
    {
        // The flag belongs to the whole scene, so even a short segment of an over-limit scene is
        // marked. A scene missing from sceneGroups is never marked.
        var overLimitScenes = sceneGroups
            .Where(group => group.IsOverLimit)
            .Select(group => group.SceneNumber)
            .ToHashSet();

        var segments = new List<ClipGroup>();
        var run = new List<Keyframe>();

        foreach (var keyframe in orderedKeyframes)
        {
            // The scene changed mid-run: the keyframes so far form one segment.
            if (run.Count > 0 && run[0].SceneNumber != keyframe.SceneNumber)
            {
                segments.Add(ToSegment(run, overLimitScenes));
                // The run list itself becomes the segment's keyframes, so a fresh list is started
                // instead of clearing this one.
                run = new List<Keyframe>();
            }

            run.Add(keyframe);
        }

        if (run.Count > 0)
        {
            segments.Add(ToSegment(run, overLimitScenes));
        }

        return segments;
    }

    /// <summary>
    /// The total seconds of every segment belonging to <paramref name="sceneNumber"/>, the number the
    /// user balances against Runway's limit.
    /// </summary>
    public static double SceneSeconds(
        IReadOnlyList<ClipGroup> segments, int sceneNumber)
        => segments.Where(segment => segment.SceneNumber == sceneNumber).Sum(segment => segment.TotalSeconds);

    /// <summary>
    /// Whether <paramref name="sceneNumber"/> spans more than one segment: its keyframes are not
    /// adjacent.
    /// </summary>
    public static bool IsSplit(IReadOnlyList<ClipGroup> segments, int sceneNumber)
        => segments.Count(segment => segment.SceneNumber == sceneNumber) > 1;

    /// <summary>
    /// A segment's own seconds; for a split scene, with the whole scene's seconds alongside.
    /// </summary>
    public static string SecondsText(IReadOnlyList<ClipGroup> segments, ClipGroup segment)
    {
        if (!IsSplit(segments, segment.SceneNumber))
        {
            return Seconds.Format(segment.TotalSeconds);
        }

        var own = Seconds.Format(segment.TotalSeconds);
        // The segment's own text loses its last two characters before the scene total is appended.
        return own[..^2] + " of " + Seconds.Format(SceneSeconds(segments, segment.SceneNumber));
    }

    /// <summary>
    /// The run must be non-empty, and all of its keyframes share the first keyframe's scene.
    /// </summary>
    private static ClipGroup ToSegment(List<Keyframe> run, HashSet<int> overLimitScenes)
        => new(
            run[0].SceneNumber,
            run,
            run.Sum(keyframe => keyframe.DurationSeconds),
            overLimitScenes.Contains(run[0].SceneNumber));
}
