using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The wording the keyframe editor's image areas show when there is no image:
/// the start image wording, and the end image wording, where a shot without
/// an end image of its own takes the next shot's start image.
/// </summary>
public static class KeyframeImageText
{
    /// <summary>
    /// "No start image yet. Pick one on the picture."
    /// </summary>
    public const string StartMissingText = "No start image yet. Pick one on the picture.";

    /// <summary>
    /// "No end image: this is the last shot" - for the last shot when it has no
    /// end image of its own.
    /// </summary>
    public const string LastShotEndText = "No end image: this is the last shot.";

    /// <summary>
    /// "This shot's own end image is missing from the disk. Pick it again or
    /// clear it" - for a shot with its own end image that is missing, in place
    /// of the next-shot wording.
    /// </summary>
    public const string OwnEndImageMissingText = "This shot's own end image is missing from the disk. Pick it again or clear it.";

    /// <summary>
    /// The end image wording: for a shot with its own end image,
    /// <see cref="OwnEndImageMissingText"/> when that image is missing;
    /// otherwise the next shot's wording when the next shot's image is missing,
    /// or <see cref="LastShotEndText"/> for the last shot (<c>nextNumber</c> is
    /// <c>null</c>). Null when nothing is missing.
    /// </summary>
    public static string? EndImageMissingText(int? nextNumber, MediaItem? endImage, bool hasOwnEndImage) =>
        hasOwnEndImage
            ? endImage is null || endImage.IsMissing
                ? OwnEndImageMissingText
                : null
            : nextNumber is int number
                ? endImage is null || endImage.IsMissing
                    ? $"No end image yet: shot {number} has no image."
                    : null
                : LastShotEndText;
}
