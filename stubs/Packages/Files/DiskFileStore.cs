// Stand-in for TELTATRO.FilesContext.Blick: the files context's service registration, and a file
// store over one folder on this computer (the files root), in place of the product's own store: it
// lists, stores, copies and deletes files, tells their paths on this computer, and watches the root
// for changes made by anyone.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Blick;

/// <summary>Where the files root is on this computer.</summary>
public sealed class FileStoreOptions
{
    public string Root { get; set; } = "files";

    /// <summary>The path the host serves the files root at, relative to the page; none where it serves none.</summary>
    public string? URLPrefix { get; set; }
}

/// <summary>Registers the files context's store.</summary>
public static class FilesComponentsRegistration
{
    /// <summary>
    /// Adds the disk store as the file queries and commands, the source of file changes and the
    /// local paths, unless the host gave its own.
    /// </summary>
    public static IServiceCollection AddFilesComponents(this IServiceCollection services)
    {
        services.AddOptions<FileStoreOptions>();
        services.TryAddSingleton<DiskFileStore>();
        services.TryAddSingleton<IFileQueries>(p => p.GetRequiredService<DiskFileStore>());
        services.TryAddSingleton<IFileCommands>(p => p.GetRequiredService<DiskFileStore>());
        services.TryAddSingleton<IFileChangeSource>(p => p.GetRequiredService<DiskFileStore>());
        services.TryAddSingleton<IFileLocalPaths>(p => p.GetRequiredService<DiskFileStore>());
        return services;
    }
}

/// <summary>Files kept in a folder on disk, named by paths relative to that folder.</summary>
public sealed class DiskFileStore : IFileQueries, IFileCommands, IFileChangeSource, IFileLocalPaths, IDisposable
{
    private readonly string _root;
    private readonly string? _urlPrefix;
    private readonly Lock _watchLock = new();
    private FileSystemWatcher? _watcher;
    private Action<string>? _changed;

    public DiskFileStore(IOptions<FileStoreOptions> options)
    {
        _root = Path.GetFullPath(options.Value.Root);
        _urlPrefix = options.Value.URLPrefix?.TrimEnd('/');
    }

    public string? URLFor(string relativePath) =>
        _urlPrefix is null
            ? null
            : _urlPrefix + "/" + string.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString));

    public Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default)
    {
        var folder = FullPath(relativeFolder);
        IReadOnlyList<FileEntry> entries = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(Entry).ToList()
            : [];
        return Task.FromResult(entries);
    }

    public Task EnsureFolder(string relativeFolder, CancellationToken token = default)
    {
        Directory.CreateDirectory(FullPath(relativeFolder));
        return Task.CompletedTask;
    }

    public async Task<FileEntry> Upload(FileUpload upload, CancellationToken token = default)
    {
        var folder = FullPath(upload.Folder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(upload.FileName));
        await using (var file = File.Create(path))
        {
            await upload.Content.CopyToAsync(file, token);
        }
        return Entry(path);
    }

    public Task Delete(string relativePath, CancellationToken token = default)
    {
        var path = FullPath(relativePath);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    public Task CopyInto(string relativePath, string relativeFolder, CancellationToken token = default)
    {
        var source = FullPath(relativePath);
        var folder = FullPath(relativeFolder);
        Directory.CreateDirectory(folder);
        File.Copy(source, Path.Combine(folder, Path.GetFileName(source)), overwrite: false);
        return Task.CompletedTask;
    }

    public bool TryFullPath(string relativePath, out string fullPath)
    {
        var full = Combined(relativePath);
        fullPath = IsInsideRoot(full) ? full : "";
        return fullPath.Length > 0;
    }

    /// <summary>
    /// Raised for a change anywhere under the root; the root is watched from the first
    /// subscription on.
    /// </summary>
    public event Action<string>? Changed
    {
        add
        {
            lock (_watchLock)
            {
                _changed += value;
                StartWatching();
            }
        }
        remove
        {
            lock (_watchLock)
            {
                _changed -= value;
            }
        }
    }

    public void Dispose() => _watcher?.Dispose();

    private void StartWatching()
    {
        if (_watcher is not null)
        {
            return;
        }
        Directory.CreateDirectory(_root);
        _watcher = new FileSystemWatcher(_root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
        };
        _watcher.Created += (_, change) => RaiseFor(change.FullPath);
        _watcher.Deleted += (_, change) => RaiseFor(change.FullPath);
        _watcher.Renamed += (_, change) =>
        {
            RaiseFor(change.OldFullPath);
            RaiseFor(change.FullPath);
        };
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Tells the subscribers which folder the changed file or folder is in, and for a folder that
    /// has come, the folder itself too: files can land in it before the watch on it starts.
    /// </summary>
    private void RaiseFor(string changedFullPath)
    {
        Raise(Path.GetDirectoryName(changedFullPath) ?? _root);
        if (Directory.Exists(changedFullPath))
        {
            Raise(changedFullPath);
        }
    }

    private void Raise(string folderFullPath)
    {
        var folder = Path.GetRelativePath(_root, folderFullPath).Replace('\\', '/');
        _changed?.Invoke(folder == "." ? "" : folder);
    }

    private FileEntry Entry(string fullPath)
    {
        var relative = Path.GetRelativePath(_root, fullPath).Replace('\\', '/');
        var name = Path.GetFileName(fullPath);
        return new FileEntry(relative, name, FileKindByExtension.Of(name));
    }

    /// <summary>The path on disk for a relative path, which has to stay inside the root.</summary>
    private string FullPath(string relativePath)
    {
        var full = Combined(relativePath);
        return IsInsideRoot(full)
            ? full
            : throw new InvalidOperationException($"{relativePath} is outside the files root.");
    }

    private string Combined(string relativePath) =>
        Path.GetFullPath(Path.Combine(_root, relativePath.TrimStart('/', '\\')));

    private bool IsInsideRoot(string fullPath) =>
        fullPath == _root || fullPath.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}
