using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>How a shot's start image stands towards the source it is made from.</summary>
public enum MadeFromStateKind
{
    /// <summary>The shot names no source.</summary>
    None,

    /// <summary>The source is there, and the start image is still to be made from it.</summary>
    NotMade,

    /// <summary>The start image is there, and the source is as it was when chosen.</summary>
    Current,

    /// <summary>The start image is there, but the source shot's picture was replaced since it was chosen.</summary>
    SourceReplaced,

    /// <summary>The source shot has no picture yet to make the start image from.</summary>
    NoSource,

    /// <summary>The source shot or image no longer exists.</summary>
    SourceGone,
}

/// <summary>Works out how a shot's start image stands towards its source.</summary>
public static class MadeFromState
{
    /// <summary>
    /// The shot's made-from state. A picture counts while it is listed and not missing. For a shot
    /// source, the image kept with the shot is the source shot's picture as it was chosen; a
    /// different picture on the source shot now means it was replaced.
    /// </summary>
    public static MadeFromStateKind Of(Storyboard storyboard, Keyframe keyframe, IEnumerable<MediaItem> media)
    {
        if (keyframe.MadeFromKeyframeID is null && keyframe.MadeFromMediaItemID is null)
        {
            return MadeFromStateKind.None;
        }

        var mediaByID = media.ToDictionary(item => item._id);
        var hasImage = IsOnDisk(keyframe.ImageMediaItemID, mediaByID);

        if (keyframe.MadeFromKeyframeID is not null)
        {
            if (KeyframeMadeFrom.SourceShotOf(storyboard, keyframe) is not { } sourceShot)
            {
                return MadeFromStateKind.SourceGone;
            }

            if (hasImage)
            {
                return keyframe.MadeFromMediaItemID is { } chosen && chosen != sourceShot.ImageMediaItemID
                    ? MadeFromStateKind.SourceReplaced
                    : MadeFromStateKind.Current;
            }

            return IsOnDisk(sourceShot.ImageMediaItemID, mediaByID) ? MadeFromStateKind.NotMade : MadeFromStateKind.NoSource;
        }

        if (!IsOnDisk(keyframe.MadeFromMediaItemID, mediaByID))
        {
            return MadeFromStateKind.SourceGone;
        }

        return hasImage ? MadeFromStateKind.Current : MadeFromStateKind.NotMade;
    }

    private static bool IsOnDisk(Guid? mediaItemID, IReadOnlyDictionary<Guid, MediaItem> mediaByID) =>
        mediaItemID is { } id && mediaByID.TryGetValue(id, out var item) && !item.IsMissing;
}
