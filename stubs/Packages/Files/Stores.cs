// Stand-in for TELTATRO.FilesContext.Core.Stores: reading, writing and deleting files under the
// files root, by '/'-separated paths relative to it, and hearing when they change.
using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>Reads what the files root holds.</summary>
public interface IFileQueries
{
    /// <summary>Every file under a folder and its subfolders; none when the folder is not there.</summary>
    Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default);

    /// <summary>The address the host serves the file at, or null where it serves none.</summary>
    string? URLFor(string relativePath);
}

/// <summary>Changes what the files root holds.</summary>
public interface IFileCommands
{
    /// <summary>Makes the folder and its parents, where they are not there yet.</summary>
    Task EnsureFolder(string relativeFolder, CancellationToken token = default);

    /// <summary>Stores a file in a folder and lists it.</summary>
    Task<FileEntry> Upload(FileUpload upload, CancellationToken token = default);

    /// <summary>Removes the file; a file already gone is no error.</summary>
    Task Delete(string relativePath, CancellationToken token = default);

    /// <summary>
    /// Copies a file into a folder under the same name, making the folder where it is not there
    /// yet; a file of that name already in the folder is an error and stays as it was.
    /// </summary>
    Task CopyInto(string relativePath, string relativeFolder, CancellationToken token = default);
}

/// <summary>Tells when what the files root holds changes, whoever changed it.</summary>
public interface IFileChangeSource
{
    /// <summary>
    /// Raised, on any thread, with the relative path of the folder in which a file or folder was
    /// added, removed or renamed ("" for the root).
    /// </summary>
    event Action<string>? Changed;
}

/// <summary>A file to store: the folder it goes in, its name, and its content.</summary>
public sealed record FileUpload(string Folder, string FileName, Stream Content, long? Size);

/// <summary>Turns a relative path into the path it has on this computer, where the host knows one.</summary>
public interface IFileLocalPaths
{
    /// <summary>The path on this computer, where the relative path lies inside the files root.</summary>
    bool TryFullPath(string relativePath, out string fullPath);
}

/// <summary>Shows a file in the computer's file browser, where the host can.</summary>
public interface IFileRevealer
{
    /// <summary>Shows the file or folder in the file browser.</summary>
    Task Reveal(string relativePath);
}
