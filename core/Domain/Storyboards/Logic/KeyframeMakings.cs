using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>How shots are made.</summary>
public static class KeyframeMakings
{
    /// <summary>The way the shot is made: its own choice, otherwise the way its source implies.</summary>
    public static KeyframeMaking Of(Keyframe keyframe) => keyframe.Making ?? DefaultFor(keyframe.Source);

    /// <summary>
    /// The way a shot with this source is made while it names no way of its own: a filmed or
    /// recorded shot has its file supplied, a shot with no source is generated.
    /// </summary>
    public static KeyframeMaking DefaultFor(KeyframeSource? source) =>
        source is null ? KeyframeMaking.Generated : KeyframeMaking.Supplied;
}
