using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Finds and fills the slot a take target names in a storyboard.</summary>
public static class TakeTargets
{
    /// <summary>Whether the record holding the target's slot is still on the storyboard.</summary>
    public static bool Exists(Storyboard storyboard, TakeTarget target) =>
        KeyframeOf(storyboard, target) is not null;

    /// <summary>The media row the target's slot points at, or null when it is empty or gone.</summary>
    public static Guid? LinkedMediaID(Storyboard storyboard, TakeTarget target) =>
        KeyframeOf(storyboard, target) is { } keyframe
            ? target.Kind is TakeTargetKind.KeyframeImage ? keyframe.ImageMediaItemID : keyframe.AssetMediaItemID
            : null;

    /// <summary>Points the target's slot at a row, or empties it with null. A target that is gone changes nothing.</summary>
    public static void SetLinked(Storyboard storyboard, TakeTarget target, Guid? mediaID)
    {
        if (KeyframeOf(storyboard, target) is not { } keyframe)
        {
            return;
        }

        if (target.Kind is TakeTargetKind.KeyframeImage)
        {
            keyframe.ImageMediaItemID = mediaID;
        }
        else
        {
            keyframe.AssetMediaItemID = mediaID;
        }
    }

    /// <summary>Every media row some slot of the storyboard points at.</summary>
    public static HashSet<Guid> LinkedAnywhere(Storyboard storyboard)
    {
        var linked = new HashSet<Guid>();

        foreach (var keyframe in storyboard.Keyframes)
        {
            foreach (var id in new[]
                     {
                         keyframe.ImageMediaItemID, keyframe.EndImageMediaItemID,
                         keyframe.AssetMediaItemID, keyframe.CardImageMediaItemID,
                     })
            {
                if (id is { } mediaID)
                {
                    linked.Add(mediaID);
                }
            }
        }

        if (storyboard.BasePrompt.StyleReferenceMediaItemID is { } styleID)
        {
            linked.Add(styleID);
        }

        return linked;
    }

    /// <summary>The keyframe that holds the target's slot, if it is still on the storyboard.</summary>
    internal static Keyframe? KeyframeOf(Storyboard storyboard, TakeTarget target) =>
        storyboard.Keyframes.FirstOrDefault(keyframe => keyframe._id == target.SubjectID);
}
