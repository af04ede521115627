using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The picture a shot's card shows once the shot has a clip: the clip's first frame.</summary>
public static class KeyframeCardPicture
{
    /// <summary>The shot's clip, while its file is a video on disk.</summary>
    public static MediaItem? ClipOnDisk(Keyframe keyframe, IReadOnlyDictionary<Guid, MediaItem> mediaByID) =>
        keyframe.AssetMediaItemID is { } clipID
        && mediaByID.TryGetValue(clipID, out var clip)
        && clip is { IsMissing: false, Kind: FileKind.Video }
            ? clip
            : null;

    /// <summary>
    /// Whether the shot has a clip on disk but its card does not show that clip's first frame: it
    /// has no card picture, the picture is gone, or it is the frame of another clip.
    /// </summary>
    public static bool NeedsFrame(Keyframe keyframe, IReadOnlyDictionary<Guid, MediaItem> mediaByID)
    {
        if (ClipOnDisk(keyframe, mediaByID) is not { } clip)
        {
            return false;
        }

        return !(keyframe.CardImageMediaItemID is { } cardID
                 && mediaByID.TryGetValue(cardID, out var card)
                 && !card.IsMissing
                 && string.Equals(card.RelativePath, FirstFrameFile.PathFor(clip.RelativePath),
                     StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The shot's file, while it is an image on disk: a still supplied in place of the video,
    /// which the card shows as the shot's picture.
    /// </summary>
    public static MediaItem? SuppliedStillOnDisk(Keyframe keyframe, IReadOnlyDictionary<Guid, MediaItem> mediaByID) =>
        keyframe.AssetMediaItemID is { } fileID
        && mediaByID.TryGetValue(fileID, out var file)
        && file is { IsMissing: false, Kind: FileKind.Image }
            ? file
            : null;

    /// <summary>
    /// The picture the shot's card shows: its clip's first frame once taken, else a still supplied
    /// as its file, else its start image (null when it has none).
    /// </summary>
    public static Guid? ShownOn(Keyframe keyframe, IReadOnlyDictionary<Guid, MediaItem> mediaByID)
    {
        if (ClipOnDisk(keyframe, mediaByID) is not null && !NeedsFrame(keyframe, mediaByID))
        {
            return keyframe.CardImageMediaItemID;
        }

        return SuppliedStillOnDisk(keyframe, mediaByID)?._id ?? keyframe.ImageMediaItemID;
    }
}
