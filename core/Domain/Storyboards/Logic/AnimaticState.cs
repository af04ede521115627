using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Where the storyboard's animatic stands: not approved, approved, or approved but out of date,
/// with the edits of the cut made since it was approved.
/// </summary>
public sealed class AnimaticState
{
    /// <summary>The animatic's standing.</summary>
    public enum Standing
    {
        /// <summary>No animatic is approved: none is built, or the one built is not reviewed yet.</summary>
        None,

        /// <summary>The approved animatic is the one built, and the cut is as it was approved.</summary>
        Approved,

        /// <summary>An animatic was approved, but the cut or the build changed since.</summary>
        Stale,
    }

    /// <summary>One edit made since the approval, in words such as "shot 3 moved".</summary>
    public sealed class Change
    {
        /// <summary>The edit in words.</summary>
        public string Words { get; set; } = "";
    }

    /// <summary>The animatic's standing.</summary>
    public Standing Status { get; set; }

    /// <summary>The approved version, or while none is approved the version built; null when neither is.</summary>
    public int? Version { get; set; }

    /// <summary>The edits made since the approval, in board order; empty unless stale.</summary>
    public IReadOnlyList<Change> Changes { get; set; } = [];

    /// <summary>
    /// The storyboard's animatic standing: compares the cut approved with the board as it is now,
    /// shot by shot, and the version approved with the version last built.
    /// </summary>
    public static AnimaticState Of(Storyboard storyboard)
    {
        if (storyboard.AnimaticApprovedVersion is not { } approved)
        {
            return new AnimaticState { Status = Standing.None, Version = storyboard.AnimaticBuiltVersion };
        }

        var changes = new List<Change>();

        if (storyboard.AnimaticBuiltVersion is { } built && built != approved)
        {
            changes.Add(new Change { Words = $"animatic v{built} built" });
        }

        var ordered = storyboard.Keyframes.OrderBy(keyframe => keyframe.Sequence).ToList();
        var cut = storyboard.AnimaticApprovedCut;
        var nowIDs = ordered.Select(keyframe => keyframe._id).ToHashSet();
        var cutIDs = cut.Select(shot => shot.KeyframeID).ToHashSet();

        // A shot has moved when its place among the shots that are in both the cut and the board
        // differs, so an added or removed shot does not count as moving the others.
        var keptNow = ordered.Where(keyframe => cutIDs.Contains(keyframe._id)).Select(keyframe => keyframe._id).ToList();
        var keptThen = cut.Where(shot => nowIDs.Contains(shot.KeyframeID)).Select(shot => shot.KeyframeID).ToList();

        foreach (var keyframe in ordered)
        {
            var name = "shot " + keyframe.ShotName();
            var then = cut.FirstOrDefault(shot => shot.KeyframeID == keyframe._id);

            if (then is null)
            {
                changes.Add(new Change { Words = name + " added" });
                continue;
            }

            if (keptNow.IndexOf(keyframe._id) != keptThen.IndexOf(keyframe._id))
            {
                changes.Add(new Change { Words = name + " moved" });
            }

            if (Math.Abs(then.DurationSeconds - keyframe.DurationSeconds) > 1e-9)
            {
                changes.Add(new Change { Words = name + " length changed" });
            }

            if (then.ImageMediaItemID != keyframe.ImageMediaItemID)
            {
                changes.Add(new Change { Words = name + " picture changed" });
            }
        }

        changes.AddRange(cut.Where(shot => !nowIDs.Contains(shot.KeyframeID))
            .Select(_ => new Change { Words = "a shot removed" }));

        return new AnimaticState
        {
            Status = changes.Count == 0 ? Standing.Approved : Standing.Stale,
            Version = approved,
            Changes = changes,
        };
    }
}
