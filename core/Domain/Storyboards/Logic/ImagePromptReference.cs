using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>An image sent with a prompt: the row, its file, and what the prompt calls it.</summary>
public sealed record ImagePromptReference(Guid MediaItemID, string RelativePath, string Label);

/// <summary>
/// An image a prompt asks to be attached, by its media row (none while the image is not made yet),
/// with what the prompt calls it.
/// </summary>
public sealed record PromptAttachment(Guid? MediaItemID, string Label)
{
    /// <summary>What the image is of, which decides where a missing one is made.</summary>
    public PromptAttachmentKind Kind { get; init; }

    /// <summary>The record the image belongs to, such as the character sheet, so a missing one can be gone to.</summary>
    public Guid SubjectID { get; init; }

    /// <summary>The image's file name, as the prompt names it; empty while there is no file.</summary>
    public string FileName { get; init; } = "";

    /// <summary>Whether the image's file is on disk, ready to attach.</summary>
    public bool IsOnDisk { get; init; }
}

/// <summary>What an attached image is of.</summary>
public enum PromptAttachmentKind
{
    /// <summary>The picture the prompt works on itself, such as the image being fixed.</summary>
    Image,

    /// <summary>A character's sheet, which pins down how the person looks.</summary>
    Character,

    /// <summary>The style reference set on the Base prompt.</summary>
    BaseReferenceImage,

    /// <summary>A location's reference image, the place the shot is set in.</summary>
    Location,

    /// <summary>The picture of one view of a location.</summary>
    LocationView,

    /// <summary>A thing's reference image, or the picture of one of its states.</summary>
    Prop,

    /// <summary>The Who and where screen's name for <see cref="BaseReferenceImage"/>: its Go opens the Base prompt, where it is set.</summary>
    BasePrompt = BaseReferenceImage,
}

/// <summary>Turns the images a prompt names into the files to send with it.</summary>
public static class ImagePromptReferences
{
    /// <summary>The attachments whose files are on disk, in their order; the rest are left out.</summary>
    public static IReadOnlyList<ImagePromptReference> Of(IEnumerable<MediaItem> rows,
        IEnumerable<PromptAttachment> attachments)
    {
        var rowList = rows.ToList();

        return attachments
            .Select(attachment => OnDisk(rowList, attachment.MediaItemID, attachment.Label))
            .OfType<ImagePromptReference>()
            .ToList();
    }

    /// <summary>
    /// The row's file, when the ID is set and its file is on disk, labelled as given or else by its
    /// file name.
    /// </summary>
    public static ImagePromptReference? OnDisk(IEnumerable<MediaItem> rows, Guid? mediaItemID, string? label = null) =>
        mediaItemID is { } id && ReferenceImageFiles.OnDisk(rows, id) is { } row
            ? new ImagePromptReference(row._id, row.RelativePath, label ?? ReferenceImageFiles.NameOf(row))
            : null;
}
