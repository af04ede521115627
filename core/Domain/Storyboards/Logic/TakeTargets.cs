using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Finds and fills the slot a take target names in a storyboard.</summary>
public static class TakeTargets
{
    /// <summary>Whether the record holding the target's slot is still on the storyboard.</summary>
    public static bool Exists(Storyboard storyboard, TakeTarget target) =>
        SlotOf(storyboard, target) is not null;

    /// <summary>The media row the target's slot points at, or null when it is empty or gone.</summary>
    public static Guid? LinkedMediaID(Storyboard storyboard, TakeTarget target) =>
        SlotOf(storyboard, target)?.Get();

    /// <summary>
    /// Points the target's slot at a row, or empties it with null. A target that is gone changes
    /// nothing. A linked picture is stamped on its record in the same change, so the save that
    /// links it also keeps the texts it was made from (<see cref="PictureStamps.StampLinked"/>).
    /// </summary>
    public static void SetLinked(Storyboard storyboard, TakeTarget target, Guid? mediaID)
    {
        SlotOf(storyboard, target)?.Set(mediaID);
        if (mediaID is { } linkedID)
        {
            PictureStamps.StampLinked(storyboard, linkedID);
        }
    }

    /// <summary>The prop that has the state with this ID, if any.</summary>
    public static Prop? OwnerOfState(Storyboard storyboard, Guid stateID) =>
        storyboard.Props.FirstOrDefault(prop => prop.States.Any(state => state._id == stateID));

    /// <summary>The prop state with this ID, whichever prop it belongs to.</summary>
    public static PropState? FindState(Storyboard storyboard, Guid stateID) =>
        storyboard.Props.SelectMany(prop => prop.States).FirstOrDefault(state => state._id == stateID);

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

        var records = storyboard.CharacterSheets
            .SelectMany(sheet => sheet.Variants.Select(variant => variant.MediaItemID)
                .Append(sheet.ReferenceMediaItemID)
                .Append(sheet.StarterMediaItemID))
            .Concat(storyboard.Locations
                .SelectMany(location => location.Views.Select(view => view.MediaItemID)
                    .Append(location.ReferenceMediaItemID)))
            .Concat(storyboard.Props
                .SelectMany(prop => prop.States.Select(state => state.MediaItemID)
                    .Append(prop.ReferenceMediaItemID)));

        foreach (var id in records)
        {
            if (id is { } mediaID)
            {
                linked.Add(mediaID);
            }
        }

        return linked;
    }

    /// <summary>The keyframe that holds the target's slot, if it is still on the storyboard.</summary>
    internal static Keyframe? KeyframeOf(Storyboard storyboard, TakeTarget target) =>
        storyboard.Keyframes.FirstOrDefault(keyframe => keyframe._id == target.SubjectID);

    /// <summary>
    /// The slot the target names, read and written through the record that holds it; null when
    /// that record is no longer on the storyboard, or the kind fills no slot.
    /// </summary>
    private static Slot? SlotOf(Storyboard storyboard, TakeTarget target)
    {
        var id = target.SubjectID;

        switch (target.Kind)
        {
            case TakeTargetKind.KeyframeImage:
                return KeyframeOf(storyboard, target) is { } shot
                    ? new Slot(() => shot.ImageMediaItemID, mediaID => shot.ImageMediaItemID = mediaID)
                    : null;

            case TakeTargetKind.Keyframe or TakeTargetKind.KeyframeVideo:
                return KeyframeOf(storyboard, target) is { } clipShot
                    ? new Slot(() => clipShot.AssetMediaItemID, mediaID => clipShot.AssetMediaItemID = mediaID)
                    : null;

            case TakeTargetKind.Character:
                return storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == id) is { } sheet
                    ? new Slot(() => sheet.ReferenceMediaItemID, mediaID => sheet.ReferenceMediaItemID = mediaID)
                    : null;

            case TakeTargetKind.Place:
                return storyboard.Locations.FirstOrDefault(location => location._id == id) is { } location
                    ? new Slot(() => location.ReferenceMediaItemID, mediaID => location.ReferenceMediaItemID = mediaID)
                    : null;

            case TakeTargetKind.Thing:
                return storyboard.Props.FirstOrDefault(prop => prop._id == id) is { } prop
                    ? new Slot(() => prop.ReferenceMediaItemID, mediaID => prop.ReferenceMediaItemID = mediaID)
                    : null;

            case TakeTargetKind.Picture:
                if (storyboard.CharacterSheets.SelectMany(sheet => sheet.Variants)
                        .FirstOrDefault(variant => variant._id == id) is { } variant)
                {
                    return new Slot(() => variant.MediaItemID, mediaID => variant.MediaItemID = mediaID);
                }

                if (storyboard.Locations.SelectMany(location => location.Views)
                        .FirstOrDefault(view => view._id == id) is { } view)
                {
                    return new Slot(() => view.MediaItemID, mediaID => view.MediaItemID = mediaID);
                }

                return FindState(storyboard, id) is { } state
                    ? new Slot(() => state.MediaItemID, mediaID => state.MediaItemID = mediaID)
                    : null;

            default:
                return null;
        }
    }

    /// <summary>One slot's link, as read and as written.</summary>
    private sealed record Slot(Func<Guid?> Get, Action<Guid?> Set);
}
