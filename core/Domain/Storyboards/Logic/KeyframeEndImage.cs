using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The picture a shot's clip ends on.</summary>
public static class KeyframeEndImage
{
    /// <summary>
    /// The shot's own end image; without one, the start image of the shot after it on the board;
    /// otherwise none.
    /// </summary>
    public static Guid? Of(Storyboard? storyboard, Keyframe keyframe) =>
        keyframe.EndImageMediaItemID
        ?? storyboard?.Keyframes
            .Where(other => other.Sequence > keyframe.Sequence)
            .OrderBy(other => other.Sequence)
            .FirstOrDefault()
            ?.ImageMediaItemID;
}
