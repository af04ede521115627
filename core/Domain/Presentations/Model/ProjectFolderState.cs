namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>
/// A project folder this computer knows of, and what it held when it was last read.
/// </summary>
public sealed class ProjectFolderState
{
    /// <summary>The folder's full path, as it was given.</summary>
    public string Path { get; set; } = "";

    public ProjectFolderStatus Status { get; set; }

    /// <summary>The presentation the folder holds, where it could be read.</summary>
    public Guid? PresentationID { get; set; }

    /// <summary>The folder's own name, where it is known; blank where it is not.</summary>
    public string FolderName { get; set; } = "";

    /// <summary>Why the folder did not open, as a sentence; blank where it did.</summary>
    public string Reason { get; set; } = "";

    /// <summary>Whether presentation.json holds a git merge's conflict markers.</summary>
    public bool HasMergeConflict { get; set; }
}

/// <summary>What a project folder held when it was read, or what opening it came to.</summary>
public enum ProjectFolderStatus
{
    /// <summary>Read, and its presentation is open.</summary>
    Loaded,

    /// <summary>The same as <see cref="Loaded"/>: the name the folder list uses.</summary>
    Open = Loaded,

    /// <summary>Its presentation is already open from another folder, so this one could not take it.</summary>
    StorageUnavailable,

    /// <summary>Opening found no folder at the path.</summary>
    NotFound,

    /// <summary>Opening found a folder without presentation.json.</summary>
    Empty,

    /// <summary>A known folder that is not there now: not cloned, not synced, or its drive is off.</summary>
    Missing,

    /// <summary>A known folder whose presentation is open from another folder.</summary>
    AlreadyOpen,

    /// <summary>A known folder without presentation.json.</summary>
    NotAProject,

    /// <summary>presentation.json is there but could not be read.</summary>
    ReadingFailure,
}
