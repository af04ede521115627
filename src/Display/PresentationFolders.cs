using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// Choosing where a presentation's folder lives, in terms of folders and not the application's vocabulary:
/// the words on screen, the suggestion the cards make, and the full-path rule that backs both.
/// </summary>
/// <remarks>
/// Pure helpers, so the rules stay testable without a render host.
/// </remarks>
public static class PresentationFolders
{
    public const string Hint =
        "Everything for this presentation lives here: narration, storyboard sheets, screen recordings, generated clips, "
        + "camera takes, music, the edit and the exports.";

    public const string NotFound = "Folder not found. Is Dropbox running?";

    public const string NotFullPath =
        "Enter a full path that starts with a drive letter, such as D:\\Videos\\Acme Plumbing.";

    public const string NoneChosen = "No folder chosen yet. Choose one to see this presentation's media.";

    public const string ChooseToSeeMedia = "Choose this presentation's folder to see its media.";

    public const string PickerFailed = "The folder picker did not open. Type the path instead.";

    public static bool IsFullPath(string path) => FolderPaths.IsFullPath(path);

    /// <summary>
    /// IsFullPath is checked first so a relative path is never resolved against the process's
    /// current directory.
    /// </summary>
    public static bool Exists(string path) => IsFullPath(path) && Directory.Exists(path.Trim());

    /// <summary>The parent folder of the most recently created presentation that has a full folder path.</summary>
    public static string? RecentParent(IEnumerable<Presentation> presentations)
    {
        // Presentations without a full path are ignored. If none is left, the result is null, and
        // on a tie MaxBy keeps the first.
        var recent = presentations
            .Where(presentation => IsFullPath(presentation.ContentRootPath))
            .MaxBy(presentation => presentation.DateCreated);

        return recent is null ? null : FolderPaths.ParentOf(recent.ContentRootPath);
    }

    /// <summary>A folder named after the prospect inside the given parent, or empty when either is missing.</summary>
    public static string Suggested(string? parent, string? prospect)
    {
        // Both are required. The empty string, not null, is returned so the result can be bound as
        // text.
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(prospect))
        {
            return "";
        }

        // Only the prospect is passed through SafeName.ForFolder; the parent is used as given.
        return FolderPaths.Combine(parent, SafeName.ForFolder(prospect));
    }
}
