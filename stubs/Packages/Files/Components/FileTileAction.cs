// Stand-in for TELTATRO.FilesContext.Blick.Components' tile actions: a command a file bin offers in
// the menu of each tile, and what it is run on.
using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A command in a tile's menu. Its label can count the files it covers, it can be left out of
/// a tile's menu or offered disabled with the reason as its tooltip, and one about a single file
/// is left out while it would cover several.
/// </summary>
/// <param name="Label">The menu item's text, unless <paramref name="LabelFor"/> gives one.</param>
/// <param name="Run">What the command does, given the tile it was chosen on and the files it covers.</param>
/// <param name="IsOffered">Whether the tile's menu holds the command; null offers it on every tile.</param>
/// <param name="Hint">The menu item's tooltip while it is enabled.</param>
/// <param name="DisabledReason">Why the command cannot run now, shown as its tooltip; null while it can.</param>
/// <param name="IsSingleFileOnly">Whether the command is about one file, so it is left out while it would cover several.</param>
/// <param name="LabelFor">The menu item's text for the files it covers, such as "Delete 3 files".</param>
public sealed record FileTileAction(
    string Label,
    Func<FileTileContext, Task> Run,
    Func<FileTileContext, bool>? IsOffered = null,
    string? Hint = null,
    Func<FileTileContext, string?>? DisabledReason = null,
    bool IsSingleFileOnly = false,
    Func<FileTileContext, string>? LabelFor = null);

/// <summary>
/// What a tile action covers: the tile its menu was opened on, and the files it acts on, which
/// are the whole selection where that tile is one of several selected, and that tile alone
/// otherwise.
/// </summary>
public sealed record FileTileContext(FileEntry InvokedOn, IReadOnlyList<FileEntry> Targets);
