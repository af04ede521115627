using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The source a shot's start image is to be made from: another shot, whose start image is used, or
/// an image file, such as the shot's own image or one in the project.
/// </summary>
/// <param name="KeyframeID">The shot to start from, or null for an image file.</param>
/// <param name="MediaItemID">The image file to start from, or null for a shot.</param>
public sealed record MadeFromSource(Guid? KeyframeID, Guid? MediaItemID);

/// <summary>What a shot's start image is made from: another shot's picture, or an image file.</summary>
public static class KeyframeMadeFrom
{
    /// <summary>
    /// Makes the shot's start image to be made from <paramref name="source"/> with the one-line
    /// <paramref name="change"/>, trimmed. For a shot source the source shot's start image as it is
    /// now is kept with it, so a later replacement shows. Returns why it is refused, or null once it
    /// is set: an image file that is already another shot's start image is refused, since starting
    /// from that shot keeps track of it, and the shot is left as it was.
    /// </summary>
    public static string? Set(Storyboard storyboard, Keyframe keyframe, MadeFromSource source, string change)
    {
        if (source.KeyframeID is null && source.MediaItemID is { } fileID
            && storyboard.Keyframes.FirstOrDefault(other => other._id != keyframe._id && other.ImageMediaItemID == fileID) is { } owner)
        {
            return KeyframeMakings.Of(owner) == KeyframeMaking.FromPhotograph
                ? $"That image is already shot {owner.ShotName()}'s start image: pick shot {owner.ShotName()} under Another shot's start image."
                : $"That image is already shot {owner.ShotName()}'s start image: pick another image.";
        }

        keyframe.MadeFromKeyframeID = source.KeyframeID;
        keyframe.MadeFromMediaItemID = source.KeyframeID is { } shotID
            ? storyboard.Keyframes.FirstOrDefault(other => other._id == shotID)?.ImageMediaItemID
            : source.MediaItemID;
        keyframe.ChangeFromSource = change.Trim();
        return null;
    }

    /// <summary>Takes the source and the change off the shot: its start image is made on its own again.</summary>
    public static void Clear(Keyframe keyframe)
    {
        keyframe.MadeFromKeyframeID = null;
        keyframe.MadeFromMediaItemID = null;
        keyframe.ChangeFromSource = "";
    }

    /// <summary>The shot the start image is made from, or null when the source is not a shot or that shot is gone.</summary>
    public static Keyframe? SourceShotOf(Storyboard storyboard, Keyframe keyframe) =>
        keyframe.MadeFromKeyframeID is { } shotID
            ? storyboard.Keyframes.FirstOrDefault(other => other._id == shotID)
            : null;
}
