// Stand-in for TELTATRO.FilesContext.Core.Keys: names that are safe to use as file and folder names,
// and the relative paths files are named by.
namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>Makes a name usable as a folder name on every system the files are kept on.</summary>
public static class SafeName
{
    private static readonly char[] NotAllowed = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// The name with characters no folder may hold left out, runs of spaces made one, and no
    /// leading or trailing spaces or dots.
    /// </summary>
    public static string ForFolder(string name)
    {
        var kept = new string(name.Where(c => !char.IsControl(c) && !NotAllowed.Contains(c)).ToArray());
        var words = kept.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words).Trim('.', ' ');
    }
}

/// <summary>Works with '/'-separated paths relative to the files root.</summary>
public static class RelativePath
{
    /// <summary>
    /// The path with surrounding spaces, empty parts and "." parts left out, so "/a//b/./c.png "
    /// gives "a/b/c.png"; a path of nothing but separators gives "".
    /// </summary>
    public static string Normalize(string path) =>
        string.Join('/', path.Trim().Split('/', StringSplitOptions.RemoveEmptyEntries).Where(part => part != "."));

    /// <summary>The last part of the path: the file's or folder's own name.</summary>
    public static string Name(string path)
    {
        var normalized = Normalize(path);
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    /// <summary>The folder the path is in; "" for a path at the root.</summary>
    public static string Parent(string path)
    {
        var normalized = Normalize(path);
        var slash = normalized.LastIndexOf('/');
        return slash < 0 ? "" : normalized[..slash];
    }

    /// <summary>
    /// Whether the path is the folder itself or lies anywhere below it, whatever the letter case;
    /// everything lies under the root, "".
    /// </summary>
    public static bool IsUnder(string path, string folder)
    {
        var normalizedPath = Normalize(path);
        var normalizedFolder = Normalize(folder);
        return normalizedFolder.Length == 0
            || normalizedPath.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(normalizedFolder + "/", StringComparison.OrdinalIgnoreCase);
    }
}
