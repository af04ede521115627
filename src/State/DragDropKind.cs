namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// What a drop on the storyboard is to do, and so which slot a picked or dropped image fills.
/// </summary>
public enum DragDropKind
{
    /// <summary>Nothing: the drop is not accepted there.</summary>
    None,

    /// <summary>The drop is refused, with a reason to show.</summary>
    Refused,

    /// <summary>A keyframe card dragged to another place in the order.</summary>
    MoveKeyframe,

    /// <summary>An image dropped between cards, which becomes a new keyframe there.</summary>
    InsertImageKeyframe,

    /// <summary>A file linked as a take of the take zone it was dropped on.</summary>
    LinkTake,

    /// <summary>A keyframe's start image.</summary>
    SetKeyframeImage,

    /// <summary>A keyframe's own end image.</summary>
    SetKeyframeEndImage,

    /// <summary>A keyframe's file: its clip, or a file supplied for it.</summary>
    SetKeyframeAsset,

    /// <summary>A character's three-panel sheet.</summary>
    SetCharacterImage,

    /// <summary>The starter image a character's sheet is drawn from.</summary>
    SetCharacterStarter,

    /// <summary>The picture of one of a character's outfits.</summary>
    SetVariantImage,

    /// <summary>A location's reference image.</summary>
    SetLocationImage,

    /// <summary>The picture of one view of a location.</summary>
    SetLocationViewImage,

    /// <summary>A prop's reference image.</summary>
    SetPropImage,

    /// <summary>The picture of one state of a prop.</summary>
    SetPropStateImage,

    /// <summary>The storyboard's style reference image.</summary>
    SetStyleReference,
}
