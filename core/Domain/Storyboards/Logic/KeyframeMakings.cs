using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>How shots are made.</summary>
public static class KeyframeMakings
{
    /// <summary>The way the shot is made: its own choice, otherwise generated.</summary>
    public static KeyframeMaking Of(Keyframe keyframe) => keyframe.Making ?? KeyframeMaking.Generated;
}
