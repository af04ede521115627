// Stand-in for the host's media list: one row per file under a storyboard's bin folder, kept as
// JSON files in the data folder and handed out as fresh copies.
using Microsoft.Extensions.Options;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

namespace TELTATRO.Stubs.Services;

/// <summary>The media rows, one JSON file each.</summary>
public sealed class JsonMediaItemStore : IMediaItemQueries, IMediaItemCommands, IMediaTakeCommands, IMediaStyleStampCommands
{
    private readonly JsonRecords<MediaItem> _records;
    private readonly JsonStoryboardStore _storyboards;
    private readonly Lock _lock = new();

    public JsonMediaItemStore(IOptions<HostDataOptions> options, JsonStoryboardStore storyboards)
    {
        _records = new JsonRecords<MediaItem>(options.Value.DataFolder, "mediaitems");
        _storyboards = storyboards;
    }

    public Task<MediaItem?> ByID(Guid id, CancellationToken token = default) => Task.FromResult(_records.ByID(id));

    public Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default) =>
        Task.FromResult(_records.All().FirstOrDefault(row => SamePath(row.RelativePath, relativePath)));

    public Task<IReadOnlyList<MediaItem>> UnderFolder(string relativeFolder, CancellationToken token = default)
    {
        var prefix = relativeFolder.TrimEnd('/') + "/";
        return Task.FromResult<IReadOnlyList<MediaItem>>(
            [.. _records.All().Where(row => row.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))]);
    }

    public Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default) =>
        Change(mediaID, row => row.IsUsed = isUsed);

    public Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default) =>
        Change(mediaID, row => row.Take = take);

    public Task SetTakeNote(Guid mediaID, string? whatWasWrong, CancellationToken token = default) =>
        Change(mediaID, row => row.Take = row.Take is null ? null : row.Take with { Note = whatWasWrong });

    public Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default) =>
        Change(mediaID, row => row.StyleStamp = stamp);

    public Task SetMadeWith(Guid mediaID, string? madeWith, CancellationToken token = default) =>
        Change(mediaID, row => row.StyleStamp = (row.StyleStamp ?? new StyleStamp("", null, null)) with { MadeWith = madeWith });

    /// <summary>Points every storyboard that names one media row at another instead.</summary>
    public Task<int> MoveReferences(Guid oldMediaID, Guid newMediaID, CancellationToken token = default) =>
        Task.FromResult(_storyboards.ReplaceID(oldMediaID, newMediaID));

    /// <summary>Every row, for the reconciler to compare with the files.</summary>
    internal List<MediaItem> AllRows() => _records.All();

    internal void Write(MediaItem row) => _records.Write(row._id, row);

    private Task Change(Guid mediaID, Action<MediaItem> change)
    {
        lock (_lock)
        {
            var row = _records.ByID(mediaID) ?? throw new InvalidOperationException("That file is not in the media list.");
            change(row);
            _records.Write(mediaID, row);
        }
        return Task.CompletedTask;
    }

    internal static bool SamePath(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
