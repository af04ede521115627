using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a shot stands on the board: the shots either side of it and its number in the order shown.</summary>
public static class KeyframeNeighbours
{
    /// <summary>The shots just before and just after this one on the board; null at either end.</summary>
    public static (Keyframe? Previous, Keyframe? Next) Of(Storyboard storyboard, Keyframe keyframe)
    {
        var ordered = InOrder(storyboard);
        var index = ordered.FindIndex(candidate => candidate._id == keyframe._id);
        if (index < 0)
        {
            return (null, null);
        }

        return (index > 0 ? ordered[index - 1] : null, index + 1 < ordered.Count ? ordered[index + 1] : null);
    }

    /// <summary>The shot's number as the board shows it, counted from 1, and how many shots the board has.</summary>
    public static (int Number, int Count) PositionOf(Storyboard storyboard, Keyframe keyframe)
    {
        var ordered = InOrder(storyboard);
        return (ordered.FindIndex(candidate => candidate._id == keyframe._id) + 1, ordered.Count);
    }

    /// <summary>The board's shots in the order they are shown.</summary>
    private static List<Keyframe> InOrder(Storyboard storyboard) =>
        [.. storyboard.Keyframes.OrderBy(candidate => candidate.Sequence)];
}
