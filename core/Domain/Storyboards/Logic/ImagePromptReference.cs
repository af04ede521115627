using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>An image sent with a prompt: the row, its file, and what the prompt calls it.</summary>
public sealed record ImagePromptReference(Guid MediaItemID, string RelativePath, string Label);

/// <summary>An image a prompt asks to be attached, by its media row, with what the prompt calls it.</summary>
public sealed record PromptAttachment(Guid MediaItemID, string Label);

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
