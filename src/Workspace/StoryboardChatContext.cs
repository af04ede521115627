using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

/// <summary>
/// The ambient-context record the host renders into a storyboard chat pane's context slot, carrying the owner, the storyboard,
/// the bin folder, the selected tab, the quick prompts and the selected media. SelectedMediaPaths are project-relative paths
/// under the workspace's bin folder; SelectedWorkingDirectoryPaths converts them to working-directory-relative paths.
/// </summary>
/// <param name="OwnerKind">The owner kind token (e.g. "Storyboard").</param>
/// <param name="OwnerID">The owner record's ID.</param>
/// <param name="StoryboardID">The storyboard's ID.</param>
/// <param name="BinFolder">The resolved persistent bin root for this workspace.</param>
/// <param name="ActiveTabKey">The selected workspace tab key.</param>
/// <param name="WorkTab">The active working tab, when there is one.</param>
/// <param name="QuickPrompts">The host-authored quick-prompt labels.</param>
/// <param name="SelectedMediaPaths">The project-relative selected media paths under BinFolder.</param>
/// <param name="ReportBusy">The busy callback the host invokes when work begins and ends.</param>
/// <param name="Handle">The workspace handle this context was composed from, when there is one.</param>
public sealed record StoryboardChatContext(
    string OwnerKind,
    Guid OwnerID,
    Guid StoryboardID,
    string BinFolder,
    string ActiveTabKey,
    StoryboardWorkTab? WorkTab,
    IReadOnlyList<string> QuickPrompts,
    IReadOnlyList<string> SelectedMediaPaths,
    EventCallback<bool> ReportBusy = default,
    StoryboardWorkspaceHandle? Handle = null)
{
    /// <summary>The selected media paths as working-directory-relative paths (BinFolder-rooted paths with the BinFolder prefix removed).</summary>
    public IReadOnlyList<string> SelectedWorkingDirectoryPaths
    {
        // Recomputed on every read, giving a new list each time with the same count and order as
        // SelectedMediaPaths. Duplicates are kept, and an empty selection yields an empty list.
        // Each path is converted against this record's BinFolder, so a copy made with a different
        // BinFolder converts the same paths differently.
        get { return SelectedMediaPaths.Select(path => MediaPaths.ToWorkingDirectoryPath(path, BinFolder)).ToList(); }
    }
}
