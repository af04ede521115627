using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

/// <summary>Reads the media list.</summary>
public interface IMediaItemQueries
{
    /// <summary>The row with the ID, or null where there is none.</summary>
    Task<MediaItem?> ByID(Guid id, CancellationToken token = default);

    /// <summary>The row for a file, by its path relative to the files root.</summary>
    Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default);

    /// <summary>Every row filed under a folder and its subfolders.</summary>
    Task<IReadOnlyList<MediaItem>> UnderFolder(string relativeFolder, CancellationToken token = default);
}
