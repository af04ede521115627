// Stand-in for the host's media reconciler: it compares a storyboard's bin folder on disk with the
// media list, adds a row for each new file and marks the rows whose file has gone.
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.Stubs.Services;

/// <summary>Keeps the media list in step with the files under an owner's bin folder.</summary>
public sealed class FolderMediaReconciler(JsonMediaItemStore store, IFileQueries files) : IMediaOverlayReconciler
{
    public event Action<string, Guid>? Indexed;

    public async Task<int> Reconcile(string ownerKind, Guid ownerID, string binFolder, CancellationToken token = default)
    {
        var onDisk = (await files.ListRecursive(binFolder, token))
            .ToDictionary(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase);
        var prefix = binFolder.TrimEnd('/') + "/";
        var rows = store.AllRows()
            .Where(row => row.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var changed = 0;
        foreach (var row in rows.Where(row => row.IsMissing == onDisk.ContainsKey(row.RelativePath)))
        {
            row.IsMissing = !row.IsMissing;
            store.Write(row);
            changed++;
        }
        foreach (var entry in onDisk.Values.Where(entry => !rows.Any(row => JsonMediaItemStore.SamePath(row.RelativePath, entry.RelativePath))))
        {
            store.Write(new MediaItem { RelativePath = entry.RelativePath, Kind = entry.Kind });
            changed++;
        }
        if (changed > 0)
        {
            Indexed?.Invoke(ownerKind, ownerID);
        }
        return changed;
    }
}
