using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>How long a shot's clip is asked to be.</summary>
public static class GenerationLength
{
    /// <summary>
    /// The shot's seconds with the base prompt's headroom on top, so the clip can be trimmed to the
    /// voice. A headroom below 0 counts as none.
    /// </summary>
    public static double Of(Keyframe shot, BasePrompt basePrompt) =>
        shot.DurationSeconds * (100 + Math.Max(0, basePrompt.HeadroomPercent)) / 100.0;
}
