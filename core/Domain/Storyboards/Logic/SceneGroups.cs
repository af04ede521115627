using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The keyframes gathered by scene: each scene's shots, wherever on the board they lie, make one
/// clip group, the unit a scene's clip is made and timed as.
/// </summary>
public static class SceneGroups
{
    /// <summary>
    /// Runway makes a clip of at most ten seconds, so a scene whose shots run longer is over the
    /// limit and must be split.
    /// </summary>
    public const double ClipLimitSeconds = 10;

    /// <summary>
    /// One group per scene number, in ascending number order, each holding that scene's keyframes
    /// in board order (by sequence) with their total seconds.
    /// </summary>
    public static IReadOnlyList<ClipGroup> Of(IReadOnlyList<Keyframe> keyframes) =>
        keyframes
            .OrderBy(keyframe => keyframe.Sequence)
            .GroupBy(keyframe => keyframe.SceneNumber)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var sceneKeyframes = group.ToList();
                var totalSeconds = sceneKeyframes.Sum(keyframe => keyframe.DurationSeconds);

                return new ClipGroup(group.Key, sceneKeyframes, totalSeconds, totalSeconds > ClipLimitSeconds);
            })
            .ToList();
}

/// <summary>
/// A scene's keyframes taken together as one clip: the scene, its shots, how long they run, and
/// whether that is over Runway's ten-second limit.
/// </summary>
/// <param name="SceneNumber">The scene the keyframes belong to.</param>
/// <param name="Keyframes">The keyframes, in board order.</param>
/// <param name="TotalSeconds">The keyframes' seconds added up.</param>
/// <param name="IsOverLimit">Whether the whole scene runs longer than one clip may.</param>
public sealed record ClipGroup(int SceneNumber, IReadOnlyList<Keyframe> Keyframes, double TotalSeconds, bool IsOverLimit);
