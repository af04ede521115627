using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;

/// <summary>Saves and removes presentations.</summary>
public interface IPresentationCommands
{
    /// <summary>Saves the presentation and returns the copy as stored.</summary>
    Task<Presentation> Save(Presentation presentation, CancellationToken token = default);

    Task Delete(Guid id, CancellationToken token = default);
}

/// <summary>Tells an open page that a presentation was saved or removed, wherever that happened.</summary>
public interface IPresentationChanges
{
    event Action<Presentation>? Saved;

    event Action<Guid>? Deleted;
}

/// <summary>The project folders this computer knows of: making, opening, forgetting and reading them again.</summary>
public interface IProjectFolderCommands
{
    /// <summary>Makes a presentation in a new project folder and returns it as stored.</summary>
    Task<Presentation> Create(Presentation presentation, string projectFolder);

    /// <summary>Reads a project folder and opens the presentation it holds.</summary>
    Task<ProjectFolderState> Open(string path);

    /// <summary>Forgets a project folder on this computer; its files stay where they are.</summary>
    Task Remove(string path);

    /// <summary>Reads every known project folder again.</summary>
    Task Recheck();
}
