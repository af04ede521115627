// Stand-in for TELTATRO.FilesContext.Core.Keys: names that are safe to use as file and folder names.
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
