// Stand-in for TELTATRO.FilesContext.Blick.Components' open request: what a file bin hands on when
// a file is opened from its grid.
using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A file opened from a file bin, with the files the grid shows beside it in the grid's order, so a
/// viewer can step through them.
/// </summary>
public sealed record FileOpenRequest(FileEntry Entry, IReadOnlyList<FileEntry> FolderFiles);
