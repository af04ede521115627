// Stand-in for the host's project folder services: real folders on this computer, each holding its
// presentation as presentation.json. The list of known folders is kept in the host's data folder.
using System.Text.Json;
using Microsoft.Extensions.Options;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

namespace TELTATRO.Stubs.Services;

/// <summary>
/// The project folders this computer knows of. Opening one reads its presentation.json into the
/// presentation store; a save of that presentation is written back to the file.
/// </summary>
public sealed class ProjectFolderService : IProjectFolderCommands, IProjectFolderQueries, IDisposable
{
    public const string FileName = "presentation.json";

    private readonly JsonPresentationStore _store;
    private readonly string _listFile;
    private readonly SemaphoreSlim _queue = new(1, 1);
    private List<ProjectFolderState> _states;

    public ProjectFolderService(JsonPresentationStore store, IOptions<HostDataOptions> options)
    {
        _store = store;
        var dataFolder = Path.GetFullPath(options.Value.DataFolder);
        Directory.CreateDirectory(dataFolder);
        _listFile = Path.Combine(dataFolder, "project-folders.json");
        // The known folders are read at once, so a presentation opened from one is written back
        // to it from its first save, whether or not the list has been shown since the host started.
        _states = ReadAll(KnownNow());
        _store.Saved += WriteBack;
    }

    public Task<IReadOnlyList<ProjectFolderState>> All() =>
        Task.FromResult<IReadOnlyList<ProjectFolderState>>([.. _states]);

    public Task<Presentation> Create(Presentation presentation, string projectFolder) => Locked(async () =>
    {
        var path = projectFolder.Trim();
        if (File.Exists(Path.Combine(path, FileName)))
        {
            throw new InvalidOperationException(
                $"{path} already holds a presentation. Open it with Open project folder… instead.");
        }
        Directory.CreateDirectory(path);
        var known = await Known();
        if (!known.Any(other => SamePath(other, path)))
        {
            await Save([.. known, path]);
        }
        var created = await _store.Save(presentation);
        SetState(path, new ProjectFolderState
        {
            Path = path,
            FolderName = FolderPaths.NameOf(path),
            PresentationID = created._id,
            Status = ProjectFolderStatus.Loaded,
        });
        WriteBack(created);
        return created;
    });

    public Task<ProjectFolderState> Open(string path) => Locked(async () =>
    {
        path = path.Trim();
        if (!Directory.Exists(path))
        {
            return new ProjectFolderState { Path = path, Status = ProjectFolderStatus.NotFound };
        }
        var known = await Known();
        var state = Read(path, id => _states.FirstOrDefault(other => other.PresentationID == id
            && other.Status == ProjectFolderStatus.Loaded && !SamePath(other.Path, path)));
        switch (state.Status)
        {
            case ProjectFolderStatus.NotAProject:
                state.Status = ProjectFolderStatus.Empty;
                return state;
            case ProjectFolderStatus.AlreadyOpen:
                state.Status = ProjectFolderStatus.StorageUnavailable;
                return state;
            // A presentation.json that did not read is still a project folder: it stays on the
            // list, where its card offers Try again once the file is mended.
            case ProjectFolderStatus.ReadingFailure:
            case ProjectFolderStatus.Loaded:
                if (!known.Any(other => SamePath(other, path)))
                {
                    await Save([.. known, path]);
                }
                SetState(path, state);
                break;
        }
        return state;
    });

    public Task Remove(string path) => Locked(async () =>
    {
        var known = await Known();
        await Save([.. known.Where(other => !SamePath(other, path))]);
        var state = _states.FirstOrDefault(other => SamePath(other.Path, path));
        _states.RemoveAll(other => SamePath(other.Path, path));
        // Only a presentation loaded from this folder leaves the store; a clash card's is open from another.
        if (state is { Status: ProjectFolderStatus.Loaded, PresentationID: { } presentationID })
        {
            await _store.Delete(presentationID);
        }
    });

    public Task Recheck() => Locked(async () => _states = ReadAll(await Known()));

    public void Dispose() => _store.Saved -= WriteBack;

    /// <summary>
    /// What a folder holds now. Its presentation goes into the store unless
    /// <paramref name="openElsewhere"/> finds another folder that has it open.
    /// </summary>
    private ProjectFolderState Read(string path, Func<Guid, ProjectFolderState?> openElsewhere)
    {
        var state = new ProjectFolderState { Path = path, FolderName = FolderPaths.NameOf(path) };
        if (!Directory.Exists(path))
        {
            // A folder whose parent is there was not cloned or synced yet; one whose parent is
            // gone too sits on a drive that is not connected, which reading again may bring back.
            var parent = FolderPaths.ParentOf(path);
            return parent is not null && !Directory.Exists(parent)
                ? Failed(state, "Its drive is not connected.")
                : With(state, ProjectFolderStatus.Missing);
        }
        var file = Path.Combine(path, FileName);
        if (!File.Exists(file))
        {
            return With(state, ProjectFolderStatus.NotAProject);
        }
        Presentation presentation;
        try
        {
            var text = File.ReadAllText(file);
            if (text.Contains("<<<<<<<", StringComparison.Ordinal) || text.Contains(">>>>>>>", StringComparison.Ordinal))
            {
                state.HasMergeConflict = true;
                return Failed(state, "presentation.json holds git conflict markers.");
            }
            presentation = JsonSerializer.Deserialize<Presentation>(text, JsonRecords<Presentation>.Options)
                ?? throw new JsonException("presentation.json is empty.");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return Failed(state, exception.Message);
        }
        state.PresentationID = presentation._id;
        if (openElsewhere(presentation._id) is { } clash)
        {
            state.Reason = $"This presentation is already open from {clash.Path}.";
            return With(state, ProjectFolderStatus.AlreadyOpen);
        }
        _store.Put(presentation);
        return With(state, ProjectFolderStatus.Loaded);
    }

    /// <summary>Writes a saved presentation back to the folder that holds it.</summary>
    private void WriteBack(Presentation presentation)
    {
        var state = _states.FirstOrDefault(other => other.PresentationID == presentation._id
            && other.Status == ProjectFolderStatus.Loaded);
        var path = state?.Path;
        if (path is null || !Directory.Exists(path))
        {
            return;
        }
        var file = Path.Combine(path, FileName);
        var text = JsonSerializer.Serialize(presentation, JsonRecords<Presentation>.Options);
        if (!File.Exists(file) || File.ReadAllText(file) != text)
        {
            File.WriteAllText(file, text);
        }
    }

    private void SetState(string path, ProjectFolderState state)
    {
        _states.RemoveAll(other => SamePath(other.Path, path));
        _states.Add(state);
    }

    private async Task<List<string>> Known() =>
        File.Exists(_listFile)
            ? JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(_listFile)) ?? []
            : [];

    private List<string> KnownNow() =>
        File.Exists(_listFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_listFile)) ?? [] : [];

    /// <summary>What each known folder holds now; of two holding one presentation, the first keeps it.</summary>
    private List<ProjectFolderState> ReadAll(List<string> known)
    {
        var states = new List<ProjectFolderState>();
        foreach (var path in known)
        {
            states.Add(Read(path, id => states.FirstOrDefault(other => other.PresentationID == id
                && other.Status == ProjectFolderStatus.Loaded)));
        }
        return states;
    }

    private Task Save(List<string> known) =>
        File.WriteAllTextAsync(_listFile, JsonSerializer.Serialize(known));

    private async Task<T> Locked<T>(Func<Task<T>> work)
    {
        await _queue.WaitAsync();
        try
        {
            return await work();
        }
        finally
        {
            _queue.Release();
        }
    }

    private Task Locked(Func<Task> work) => Locked(async () => { await work(); return true; });

    private static ProjectFolderState With(ProjectFolderState state, ProjectFolderStatus status)
    {
        state.Status = status;
        return state;
    }

    private static ProjectFolderState Failed(ProjectFolderState state, string reason)
    {
        state.Reason = reason;
        return With(state, ProjectFolderStatus.ReadingFailure);
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(Path.TrimEndingDirectorySeparator(left.Trim()), Path.TrimEndingDirectorySeparator(right.Trim()),
            StringComparison.Ordinal);
}
