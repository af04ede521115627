using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

/// <summary>
/// The chat-pane parameter set the host hands a screen's <see cref="StoryboardWorkspace"/>: who owns the conversation
/// (<c>OwnerKind</c>+<c>OwnerID</c>), the host-authored <c>QuickPrompts</c>, the optional <c>PaneLabel</c>, and the
/// <c>IsBusy</c> flag.
/// </summary>
/// <param name="OwnerKind">The owner kind token (e.g. "Production").</param>
/// <param name="OwnerID">The owner record's ID.</param>
/// <param name="QuickPrompts">The quick-pick labels; empty (or <c>null</c>) means none.</param>
/// <param name="PaneLabel">The pane's label.</param>
/// <param name="IsBusy">Whether the pane is busy.</param>
public sealed record StoryboardChatHost(
    string OwnerKind,
    Guid OwnerID,
    IReadOnlyList<string>? QuickPrompts = null,
    string? PaneLabel = null,
    bool IsBusy = false);
