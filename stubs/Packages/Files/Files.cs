// Stand-in for TELTATRO.FilesContext.Core.Files: a file under the files root, named by its
// '/'-separated path relative to that root.
namespace TELTATRO.FilesContext.Core.Files;

/// <summary>What kind of file a name is, by its extension.</summary>
public enum FileKind
{
    Other,
    Image,
    Video,
    Audio,
    Pdf,
    Document,
}

/// <summary>A file as listed: its relative path, its name and its kind.</summary>
public sealed record FileEntry(string RelativePath, string Name, FileKind Kind);

/// <summary>Tells a file's kind from its extension.</summary>
public static class FileKindByExtension
{
    private static readonly Dictionary<string, FileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = FileKind.Image, [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image,
        [".gif"] = FileKind.Image, [".webp"] = FileKind.Image, [".bmp"] = FileKind.Image,
        [".mp4"] = FileKind.Video, [".mov"] = FileKind.Video, [".webm"] = FileKind.Video,
        [".mkv"] = FileKind.Video, [".avi"] = FileKind.Video,
        [".mp3"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".m4a"] = FileKind.Audio,
        [".ogg"] = FileKind.Audio, [".flac"] = FileKind.Audio,
        [".pdf"] = FileKind.Pdf,
        [".md"] = FileKind.Document, [".txt"] = FileKind.Document, [".docx"] = FileKind.Document,
        [".json"] = FileKind.Document,
    };

    /// <summary>The kind for an extension (with or without its dot) or a file name.</summary>
    public static FileKind Of(string extensionOrName)
    {
        var extension = Path.GetExtension(extensionOrName);
        if (extension.Length == 0)
        {
            extension = "." + extensionOrName.TrimStart('.');
        }
        return Kinds.TryGetValue(extension, out var kind) ? kind : FileKind.Other;
    }
}
