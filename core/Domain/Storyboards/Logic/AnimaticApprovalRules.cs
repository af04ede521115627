using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The writer's decision on the animatic: approving the version built, which pins the cut as it
/// stands, and clearing that approval.
/// </summary>
public static class AnimaticApprovalRules
{
    /// <summary>
    /// Approves the built version and keeps the cut as it is now, so later edits of the cut show
    /// the approval is out of date.
    /// </summary>
    public static void Approve(Storyboard storyboard, int builtVersion)
    {
        storyboard.AnimaticApprovedVersion = builtVersion;
        storyboard.AnimaticApprovedCut =
        [
            .. storyboard.Keyframes
                .OrderBy(keyframe => keyframe.Sequence)
                .Select(keyframe => new AnimaticShot
                {
                    KeyframeID = keyframe._id,
                    DurationSeconds = keyframe.DurationSeconds,
                    ImageMediaItemID = keyframe.ImageMediaItemID,
                }),
        ];
    }

    /// <summary>Clears the approval, and with it the cut it pinned.</summary>
    public static void Clear(Storyboard storyboard)
    {
        storyboard.AnimaticApprovedVersion = null;
        storyboard.AnimaticApprovedCut = [];
    }
}
