using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

/// <summary>Reads presentations.</summary>
public interface IPresentationQueries
{
    Task<Presentation?> ByID(Guid id, CancellationToken token = default);

    Task<IReadOnlyList<Presentation>> All(CancellationToken token = default);

    Task<IReadOnlyList<Presentation>> ByStatus(PresentationStatus status, CancellationToken token = default);

    Task<Presentation?> ByFolderName(string folderName, CancellationToken token = default);
}

/// <summary>The project folders this computer knows of, with what each held when last read.</summary>
public interface IProjectFolderQueries
{
    Task<IReadOnlyList<ProjectFolderState>> All();
}

/// <summary>The project files of a presentation that could not be read, for the presentation page to name.</summary>
public interface IProjectFileProblemQueries
{
    /// <summary>Each of the presentation's files that did not read, and why; none when all read.</summary>
    Task<IReadOnlyList<ProjectFileProblem>> For(Presentation presentation);
}
