using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a shot's start image is made from: another shot's picture, or an image file.</summary>
public static class KeyframeMadeFrom
{
    /// <summary>The shot the start image is made from, or null when the source is not a shot or that shot is gone.</summary>
    public static Keyframe? SourceShotOf(Storyboard storyboard, Keyframe keyframe) =>
        keyframe.MadeFromKeyframeID is { } shotID
            ? storyboard.Keyframes.FirstOrDefault(other => other._id == shotID)
            : null;
}
