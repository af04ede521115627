using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// The project-folder picker's words and rules. Pure helpers, so the folder rules stay testable without a
/// render host.
/// </summary>
/// <remarks>
/// Folders and their snapshots live in core (ProjectFolderState and the commands), so a runtime other than
/// Blick reaches the same picker and the same rules. What stays here is the wording and a list control's
/// arithmetic, which are this host's.
/// </remarks>
public static class ProjectFolders
{
    public const string FieldLabel = "Project folder";

    public const string MediaFieldLabel = "Media folder";

    public const string Hint =
        "The planning files: the brief, the steps, the storyboard and its cards. Commit this folder to git.";

    public const string MediaHint =
        "The video, sound and image files: recordings, clips, music, the edit and the exports. "
        + "Keep this folder in Dropbox.";

    public const string MediaNoneChosen =
        "No media folder chosen yet. Choose one to see this presentation's media.";

    public const string ChooseMediaFolder = "Choose a media folder to see this presentation's media.";

    public const string ProjectNotFullPath =
        "The project folder needs a full path that starts with a drive letter, such as "
        + @"D:\Projects\Acme Plumbing\video-planner.";

    public const string MediaNotFullPath =
        "The media folder needs a full path that starts with a drive letter, such as D:\\Videos\\Acme Plumbing.";

    public const string MergeConflictLine =
        "presentation.json could not be read: a git merge left conflict markers in it. "
        + "Finish the merge, then choose Try again.";

    public const string Required = "Choose the project folder first.";

    public const string OpenLabel = "Open project folder…";

    public const string CopyWorksheetLabel = "Copy blank worksheet";

    public const string CopyWorksheetName = "Copy a blank Video Planner worksheet for a brainstorming chat to fill in";

    public const string NoPresentationInside =
        "No presentation in that folder. A project folder holds presentation.json and the files beside it.";

    public const string MissingLine = "Folder not found. Clone or sync it and it opens on its own.";

    public const string RemoveLabel = "Remove from this computer";

    /// <summary>
    /// Hosted means an IProjectFolderCommands service is registered. GetService&lt;T&gt; returns
    /// null otherwise.
    /// </summary>
    public static bool IsHosted(IServiceProvider provider) => provider.GetService<IProjectFolderCommands>() is not null;

    public static string NotFound(string path) => "Folder not found: " + path;

    /// <summary>
    /// The reason sits between two sentences with no punctuation added, so it needs to be a full
    /// sentence ending in its own full stop. ClashLine has the same rule.
    /// </summary>
    public static string NotOpened(string reason) =>
        $"Not opened. {reason.Trim()} Remove one of them from this computer first.";

    public static string ClashLine(string reason) =>
        $"Not opened. {reason.Trim()} Remove one of them from this computer.";

    public static string UnreadableLine(string reason) => "Could not read this project: " + reason.Trim();

    /// <summary>A git merge conflict reads as that, not as a damaged file.</summary>
    public static string UnreadableLine(ProjectFolderState state)
        => state.HasMergeConflict ? MergeConflictLine : UnreadableLine(state.Reason);

    public static string RemoveTitle(string name) => $"Remove {name} from this computer?";

    public static string RemoveBody(string path) =>
        $"The folder {path} and every file in it stay where they are. "
        + "Open the folder again to bring it back.";

    /// <summary>The label a presentation keeps in every picker and title.</summary>
    public static string NameOf(Presentation presentation)
    {
        // With a blank prospect, the FriendlyID stands alone. Otherwise the trimmed prospect
        // follows after one space.
        return string.IsNullOrWhiteSpace(presentation.Prospect)
            ? presentation.FriendlyID
            : presentation.FriendlyID + " " + presentation.Prospect.Trim();
    }

    /// <summary>A project's name: its folder's name, else its last two segments.</summary>
    public static string NameOf(ProjectFolderState state)
    {
        if (!string.IsNullOrWhiteSpace(state.FolderName))
        {
            return state.FolderName;
        }

        // Trailing separators of either kind are trimmed and empty segments dropped, then the last
        // two segments are joined with a backslash. "D:\Work\Client\video-planner\" gives
        // "Client\video-planner", and a single segment comes back alone.
        var segments = state.Path.TrimEnd('\\', '/').Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        return string.Join('\\', segments.TakeLast(2));
    }

    /// <summary>The last project opened here, for the suggestion's pattern: none left, create nothing.</summary>
    public static string? Recent(IEnumerable<ProjectFolderState> states)
        => states.LastOrDefault(state => state.Status == ProjectFolderStatus.Open)?.Path;

    /// <summary>
    /// Where this presentation's project folder would go: the recent one renamed to this presentation's name,
    /// in the recent one's parent folder.
    /// </summary>
    public static string Suggested(string? recentProjectFolder, string? prospect)
    {
        // With no recent project, there is no pattern to follow, so nothing is suggested.
        if (string.IsNullOrWhiteSpace(recentProjectFolder))
        {
            return "";
        }

        // Only the recent folder's own name is kept. For "D:\Work\Old\video-planner" and a
        // prospect, the suggestion is the grandparent "D:\Work", then a folder for the prospect,
        // then "video-planner".
        var name = FolderPaths.NameOf(recentProjectFolder);
        var parentOfRecent = FolderPaths.ParentOf(recentProjectFolder);
        var grandparent = parentOfRecent is null ? null : FolderPaths.ParentOf(parentOfRecent);
        var parent = PresentationFolders.Suggested(grandparent, prospect);

        // The result is empty when the recent folder has no grandparent, the prospect is blank, or
        // the name is empty.
        return parent.Length is 0 || name.Length is 0 ? "" : FolderPaths.Combine(parent, name);
    }
}
