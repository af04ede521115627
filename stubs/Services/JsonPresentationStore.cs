// Stand-in for the host's presentation store: presentations kept as JSON files in the data folder,
// handed out as fresh copies, with a change event for every save and delete.
using Microsoft.Extensions.Options;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

namespace TELTATRO.Stubs.Services;

/// <summary>The presentations, one JSON file each.</summary>
public sealed class JsonPresentationStore : IPresentationQueries, IPresentationCommands, IPresentationChanges
{
    private readonly JsonRecords<Presentation> _records;
    private readonly string _lastNumberFile;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();

    public JsonPresentationStore(IOptions<HostDataOptions> options, TimeProvider time)
    {
        _records = new JsonRecords<Presentation>(options.Value.DataFolder, "presentations");
        _lastNumberFile = Path.Combine(Path.GetFullPath(options.Value.DataFolder), "presentation-last-number.txt");
        _time = time;
    }

    public event Action<Presentation>? Saved;

    public event Action<Guid>? Deleted;

    public Task<Presentation?> ByID(Guid id, CancellationToken token = default) =>
        Task.FromResult(_records.ByID(id));

    /// <summary>Every presentation, the newest first.</summary>
    public Task<IReadOnlyList<Presentation>> All(CancellationToken token = default) =>
        Task.FromResult<IReadOnlyList<Presentation>>(
            [.. _records.All().OrderByDescending(presentation => presentation.DateCreated)]);

    public async Task<IReadOnlyList<Presentation>> ByStatus(PresentationStatus status, CancellationToken token = default) =>
        [.. (await All(token)).Where(presentation => presentation.Status == status)];

    public async Task<Presentation?> ByFolderName(string folderName, CancellationToken token = default) =>
        (await All(token)).FirstOrDefault(presentation =>
            string.Equals(presentation.FolderName, folderName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stamps the save and writes it. A new presentation gets the next friendly ID, and its bin
    /// folder is named after it.
    /// </summary>
    public Task<Presentation> Save(Presentation presentation, CancellationToken token = default)
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            if (string.IsNullOrWhiteSpace(presentation.FriendlyID))
            {
                presentation.FriendlyID = NextFriendlyID();
            }
            if (string.IsNullOrWhiteSpace(presentation.FolderName))
            {
                presentation.FolderName = presentation.FriendlyID.ToLowerInvariant();
            }
            if (presentation.DateCreated == default)
            {
                presentation.DateCreated = now;
            }
            presentation.DateUpdated = now;
            presentation.UpdatedBy = Environment.UserName;
            return Task.FromResult(Put(presentation));
        }
    }

    /// <summary>Keeps a presentation as it is, with no stamp: one read from a project folder.</summary>
    public Presentation Put(Presentation presentation)
    {
        var stored = _records.Write(presentation._id, presentation);
        Saved?.Invoke(_records.ByID(presentation._id)!);
        return stored;
    }

    public Task Delete(Guid id, CancellationToken token = default)
    {
        if (_records.Delete(id))
        {
            Deleted?.Invoke(id);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The number past every one handed out, kept in a file so a removed presentation's number,
    /// and with it its bin folder, is not handed out again.
    /// </summary>
    private string NextFriendlyID()
    {
        var handedOut = File.Exists(_lastNumberFile) && int.TryParse(File.ReadAllText(_lastNumberFile), out var last) ? last : 0;
        var highest = _records.All()
            .Select(presentation => presentation.FriendlyID.StartsWith("P-", StringComparison.Ordinal)
                && int.TryParse(presentation.FriendlyID.AsSpan(2), out var number) ? number : 0)
            .Append(handedOut)
            .Max();
        File.WriteAllText(_lastNumberFile, (highest + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return $"P-{highest + 1:000}";
    }
}
