using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The files of images a prompt refers to.</summary>
public static class ReferenceImageFiles
{
    /// <summary>The row's file name, the part of its path after the last '/'.</summary>
    public static string NameOf(MediaItem row) => row.RelativePath[(row.RelativePath.LastIndexOf('/') + 1)..];

    /// <summary>The row with the ID, while its file is on disk.</summary>
    public static MediaItem? OnDisk(IEnumerable<MediaItem> rows, Guid id) =>
        rows.FirstOrDefault(row => row._id == id && !row.IsMissing);
}
