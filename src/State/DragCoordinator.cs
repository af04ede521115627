using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// What a dragged item dropped <i>somewhere</i> on the storyboard is to become — the decision
/// made once, from the dragged item, the zone under the pointer and the file behind it.
/// </summary>
public static class DragCoordinator
{
    /// <summary>
    /// The refusal text for a file that is not an image, dropped where a keyframe image goes.
    /// </summary>
    public const string KeyframesTakeImages = "Keyframes take images";

    /// <summary>
    /// The text for a reference image that is not one.
    /// </summary>
    public const string ReferencesMustBeImages = "Reference images must be images";

    /// <summary>What that dragged item is to become, as a normalized instruction.</summary>
    public static DragDecision Decide(string itemID,
        string targetZone, int insertIndex, MediaItem? media)
    {
        // An id that does not parse gives Nothing rather than a refusal, so no refusal text is
        // shown for it.
        if (DragIDs.Parse(itemID) is not { } item)
        {
            return DragDecision.Nothing;
        }

        var (itemKind, itemGuid) = item;

        // A drop with no media row counts as not an image. Every media branch also requires the
        // row, so such a drop gives Nothing, not a refusal.
        bool isImage = media is not null && media.Kind == FileKind.Image;

        // Arm order matters. The fixed zones "storyboard" and "style-reference" are tested first,
        // then take zones, then card zones, so a zone that parses as a take never reaches card
        // parsing. Keyframe takes link any file kind. Other take targets need an image, and a
        // start-image target is refused with the keyframe text. Only storyboard moves and inserts
        // use the insert index, clamped so a negative one becomes 0. Accepts passes 0, which
        // changes only the index, never the kind.
        return targetZone switch
        {
            DragZones.Storyboard => itemKind switch
            {
                DragIDs.KeyframeKind => new(DragDropKind.MoveKeyframe, itemGuid, Guid.Empty, Math.Max(0, insertIndex)),
                DragIDs.MediaKind when media is not null && isImage => new(DragDropKind.InsertImageKeyframe, itemGuid,
                    Guid.Empty, Math.Max(0, insertIndex)),
                DragIDs.MediaKind when media is not null => Refused(itemGuid, KeyframesTakeImages),
                var _ => DragDecision.Nothing
            },

            DragZones.StyleReference => itemKind != DragIDs.MediaKind || media is null ? DragDecision.Nothing :
                !isImage ? Refused(itemGuid, ReferencesMustBeImages) :
                new DragDecision(DragDropKind.SetStyleReference, itemGuid, Guid.Empty, 0),

            _ when itemKind == DragIDs.MediaKind && media is not null && DragZones.ParseTake(targetZone) is { } take =>
                DecideTake(itemGuid, take, isImage),

            _ when itemKind == DragIDs.MediaKind && media is not null &&
                   DragZones.ParseCard(targetZone) is { } card => (card.Kind, isImage) switch
                {
                    (DragZones.KeyframeKind, true) => new(DragDropKind.SetKeyframeImage, itemGuid, card.ID, 0),
                    (DragZones.KeyframeKind, false) => Refused(itemGuid, KeyframesTakeImages),
                    (DragZones.KeyframeEndImageKind, true) => new(DragDropKind.SetKeyframeEndImage, itemGuid, card.ID, 0),
                    (DragZones.KeyframeEndImageKind, false) => Refused(itemGuid, KeyframesTakeImages),
                    (DragZones.KeyframeAssetKind, _) => new(DragDropKind.SetKeyframeAsset, itemGuid, card.ID, 0),
                    (DragZones.CharacterKind, true) => new(DragDropKind.SetCharacterImage, itemGuid, card.ID, 0),
                    (DragZones.CharacterKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    (DragZones.CharacterStarterKind, true) => new(DragDropKind.SetCharacterStarter, itemGuid, card.ID, 0),
                    (DragZones.CharacterStarterKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    (DragZones.VariantKind, true) => new(DragDropKind.SetVariantImage, itemGuid, card.ID, 0),
                    (DragZones.VariantKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    (DragZones.LocationKind, true) => new(DragDropKind.SetLocationImage, itemGuid, card.ID, 0),
                    (DragZones.LocationKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    (DragZones.LocationViewKind, true) => new(DragDropKind.SetLocationViewImage, itemGuid, card.ID, 0),
                    (DragZones.LocationViewKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    (DragZones.PropKind, true) => new(DragDropKind.SetPropImage, itemGuid, card.ID, 0),
                    (DragZones.PropKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    (DragZones.PropStateKind, true) => new(DragDropKind.SetPropStateImage, itemGuid, card.ID, 0),
                    (DragZones.PropStateKind, false) => Refused(itemGuid, ReferencesMustBeImages),
                    _ => DragDecision.Nothing
                },

            _ => DragDecision.Nothing
        };
    }

    /// <summary>What one take card is to take — the dropped file linked as its take, or a refusal.</summary>
    private static DragDecision DecideTake(Guid itemID, TakeTarget take, bool isImage) =>
        take.Kind is TakeTargetKind.Keyframe
                  || isImage
            ? new DragDecision(DragDropKind.LinkTake, itemID, take.SubjectID, 0)
            : Refused(itemID,
                take.Kind is TakeTargetKind.KeyframeImage ? KeyframesTakeImages : ReferencesMustBeImages);

    /// <summary>
    /// Whether that dragged item could be dropped there, decided the way the drop itself is —
    /// so the pointer reads the same before it lands as after.
    /// </summary>
    public static bool Accepts(string itemID, string targetZone, MediaItem? media) =>
        Decide(itemID, targetZone, 0, media).IsAccepted;

    /// <summary>
    /// A refusal names the item but no target, and carries the text to show.
    /// </summary>
    private static DragDecision Refused(Guid itemID, string text) =>
        new(DragDropKind.Refused, itemID, Guid.Empty, 0, RefusalText: text);
}

/// <summary>
/// What a drop is to do, with the item, its target, where it is inserted and, when refused, why.
/// </summary>
public sealed record DragDecision(
    DragDropKind Kind,
    Guid ItemID,
    Guid TargetID,
    int InsertIndex,
    string? RefusalText = null)
{
    /// <summary>Whether this is something a drop can now do.</summary>
    public bool IsAccepted => Kind is not DragDropKind.None and not DragDropKind.Refused;

    /// <summary>Nothing was accepted.</summary>
    public static readonly DragDecision Nothing = new(DragDropKind.None, Guid.Empty, Guid.Empty, 0);
}
