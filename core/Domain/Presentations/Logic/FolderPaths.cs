namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>
/// Folder paths as people type them: with backslashes or forward slashes, whatever the computer
/// the plug-in runs on uses.
/// </summary>
public static class FolderPaths
{
    private static readonly char[] Separators = ['\\', '/'];

    /// <summary>Whether the path names one folder on its own, without a current folder to start from.</summary>
    public static bool IsFullPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path.Trim());

    /// <summary>The folder that holds this one, or null where the path has no parent.</summary>
    public static string? ParentOf(string path)
    {
        var trimmed = TrimEnd(path);
        var separator = trimmed.LastIndexOfAny(Separators);
        // A root ("D:\", "/") and a bare name have no parent.
        if (separator < 0 || separator == trimmed.Length - 1)
        {
            return null;
        }
        // A parent that is a root keeps its separator: "D:\Work" gives "D:\", "/work" gives "/".
        var parent = trimmed[..separator];
        return parent.Length == 0 || parent.EndsWith(':') ? trimmed[..(separator + 1)] : parent;
    }

    /// <summary>The folder's own name: its last segment.</summary>
    public static string NameOf(string path)
    {
        var trimmed = TrimEnd(path);
        return trimmed[(trimmed.LastIndexOfAny(Separators) + 1)..];
    }

    /// <summary>A folder inside another, joined with the separator the parent already uses; a root's own separator serves.</summary>
    public static string Combine(string parent, string name)
    {
        var separator = parent.Contains('\\') && !parent.Contains('/') ? '\\' : '/';
        var head = TrimEnd(parent);
        return (head.EndsWith('\\') || head.EndsWith('/') ? head : head + separator) + name.Trim(Separators);
    }

    /// <summary>The path without trailing separators, though a root keeps its own.</summary>
    private static string TrimEnd(string path)
    {
        var trimmed = path.Trim().TrimEnd(Separators);
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? path.Trim() : trimmed;
    }
}
