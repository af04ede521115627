// Stand-in for TELTATRO.FilesContext.Blick.Components' file bin: the files of a folder as a grid of
// tiles, with a folder tree, a kind filter, counts, selection, opening, tile menus and badges, and a
// fresh listing whenever the files under the folder change.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// The files under a folder as tiles. With the tree, the grid shows the files of one folder at a
/// time and the tree picks the folder; without it, the grid shows every file under the folder.
/// Tiles are in natural order by path, so "shot2" comes before "shot10".
/// </summary>
public sealed class FileBin : ComponentBase, IDisposable
{
    /// <summary>The folder whose files the bin shows, relative to the files root.</summary>
    [Parameter] public string Folder { get; set; } = "";

    /// <summary>What the tree calls <see cref="Folder"/>; blank uses the folder's own name.</summary>
    [Parameter] public string? RootLabel { get; set; }

    /// <summary>The caption over the grid, which is also its accessible name.</summary>
    [Parameter] public string Label { get; set; } = "Files";

    /// <summary>Whether the folder tree is shown, so the grid shows one folder at a time.</summary>
    [Parameter] public bool ShowTree { get; set; } = true;

    /// <summary>Whether the toolbar offers a choice of the kind of file shown.</summary>
    [Parameter] public bool ShowKindFilter { get; set; } = true;

    /// <summary>Whether the toolbar and the tree count the files shown.</summary>
    [Parameter] public bool ShowFileCounts { get; set; }

    /// <summary>Whether several files can be selected at once, with Ctrl and Shift.</summary>
    [Parameter] public bool MultiSelect { get; set; }

    /// <summary>Which files the grid shows, on top of the kind filter; null shows all.</summary>
    [Parameter] public Func<FileEntry, bool>? Filter { get; set; }

    /// <summary>Drawn over each tile, given its file.</summary>
    [Parameter] public RenderFragment<FileEntry>? TileBadge { get; set; }

    /// <summary>The commands in each tile's menu, in menu order.</summary>
    [Parameter] public IReadOnlyList<FileTileAction> TileActions { get; set; } = [];

    /// <summary>What a tile carries when dragged; a tile given null cannot be dragged.</summary>
    [Parameter] public Func<FileEntry, string?>? DragItemID { get; set; }

    /// <summary>The selected files' paths, where the owner keeps the selection.</summary>
    [Parameter] public IReadOnlySet<string>? SelectedPaths { get; set; }

    /// <summary>Raised with the new selection whenever the person changes it.</summary>
    [Parameter] public EventCallback<IReadOnlySet<string>> SelectedPathsChanged { get; set; }

    /// <summary>Raised when a file is opened, by a double click or Enter on its tile.</summary>
    [Parameter] public EventCallback<FileOpenRequest> OnOpen { get; set; }

    /// <summary>The folder the tree shows, where the owner keeps it; null shows <see cref="Folder"/>.</summary>
    [Parameter] public string? CurrentFolder { get; set; }

    /// <summary>Raised with the folder the person picked in the tree.</summary>
    [Parameter] public EventCallback<string> CurrentFolderChanged { get; set; }

    /// <summary>The owner's own controls, shown in the toolbar.</summary>
    [Parameter] public RenderFragment? ToolbarContent { get; set; }

    /// <summary>Shown, given the folder, when the folder shown holds no files.</summary>
    [Parameter] public RenderFragment<string>? EmptyContent { get; set; }

    /// <summary>Shown, given the folder, when the folder has files but the filters hide them all.</summary>
    [Parameter] public RenderFragment<string>? NoMatchesContent { get; set; }

    /// <summary>The text shown when the folder holds no files, where no <see cref="EmptyContent"/> is given.</summary>
    [Parameter] public string? EmptyText { get; set; }

    [Inject] private IFileQueries Files { get; set; } = null!;

    [Inject] private IFileChangeSource Changes { get; set; } = null!;

    private readonly string _id = "b3files-" + Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, ElementReference> _tiles = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<FileEntry> _entries = [];
    private string? _listedFolder;
    private string? _listError;
    private string _shownFolder = "";
    private string? _seenCurrentFolder;
    private IReadOnlySet<string>? _seenSelectedPaths;
    private HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private string? _anchor;
    private FileKind? _kind;
    private string? _menuFor;
    private string? _scrollTo;
    private bool _isDisposed;

    /// <summary>Lists the folder again, as after files were added or removed.</summary>
    public async Task Reload()
    {
        await Load();
        StateHasChanged();
    }

    /// <summary>Brings the file's tile into view by focusing it, once the grid shows it.</summary>
    public async Task ScrollToPath(string relativePath)
    {
        _scrollTo = relativePath;
        await ScrollWhenShown();
    }

    protected override void OnInitialized() => Changes.Changed += OnFilesChanged;

    protected override async Task OnParametersSetAsync()
    {
        var folder = RelativePath.Normalize(Folder);
        if (_listedFolder != folder)
        {
            _listedFolder = folder;
            _shownFolder = folder;
            _kind = null;
            _menuFor = null;
            _anchor = null;
            await Load();
        }

        if (_seenCurrentFolder != CurrentFolder)
        {
            _seenCurrentFolder = CurrentFolder;
            _shownFolder = CurrentFolder is not null && RelativePath.IsUnder(CurrentFolder, folder)
                ? RelativePath.Normalize(CurrentFolder)
                : folder;
        }

        if (SelectedPaths is not null && !ReferenceEquals(_seenSelectedPaths, SelectedPaths))
        {
            _seenSelectedPaths = SelectedPaths;
            _selected = new HashSet<string>(SelectedPaths, StringComparer.OrdinalIgnoreCase);
        }
    }

    protected override Task OnAfterRenderAsync(bool firstRender) => ScrollWhenShown();

    public void Dispose()
    {
        _isDisposed = true;
        Changes.Changed -= OnFilesChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var inFolder = InFolder();
        var shown = Shown(inFolder);
        var labelID = _id + "-label";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _id);
        builder.AddAttribute(2, "class", "b3files");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "id", labelID);
        builder.AddAttribute(5, "class", "b3files-label");
        builder.AddContent(6, Label);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "b3files-toolbar");
        builder.AddAttribute(9, "style", "display:flex;flex-wrap:wrap;align-items:center;gap:0.5rem");
        if (ShowKindFilter)
        {
            builder.OpenRegion(37);
            BuildKindFilter(builder, inFolder);
            builder.CloseRegion();
        }
        builder.AddContent(10, ToolbarContent);
        if (ShowFileCounts)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "b3files-count");
            builder.AddAttribute(13, "role", "status");
            builder.AddContent(14, shown.Count == inFolder.Count
                ? FileCount(inFolder.Count)
                : $"{shown.Count} of {FileCount(inFolder.Count)}");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_listError is not null)
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "b3files-error");
            builder.AddAttribute(17, "role", "alert");
            builder.AddContent(18, "The files could not be listed: " + _listError);
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "b3files-body");
        builder.AddAttribute(21, "style", "display:flex;gap:0.75rem;align-items:flex-start");
        if (ShowTree)
        {
            builder.OpenRegion(38);
            BuildTree(builder);
            builder.CloseRegion();
        }

        if (inFolder.Count == 0)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "b3files-empty");
            if (EmptyContent is not null)
            {
                builder.AddContent(24, EmptyContent(_shownFolder));
            }
            else
            {
                builder.OpenElement(25, "p");
                builder.AddContent(26, EmptyText ?? $"No files in {FolderLabel(_shownFolder)}.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (shown.Count == 0)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "b3files-no-match");
            if (NoMatchesContent is not null)
            {
                builder.AddContent(29, NoMatchesContent(_shownFolder));
            }
            else
            {
                builder.AddMarkupContent(30, "<p>No files match.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "ul");
            builder.AddAttribute(32, "class", "b3files-grid");
            builder.AddAttribute(33, "role", "listbox");
            builder.AddAttribute(34, "aria-labelledby", labelID);
            builder.AddAttribute(35, "aria-multiselectable", MultiSelect ? "true" : null);
            builder.AddAttribute(36, "style", "display:flex;flex-wrap:wrap;gap:0.5rem;list-style:none;margin:0;padding:0");
            foreach (var entry in shown)
            {
                BuildTile(builder, entry, shown);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildKindFilter(RenderTreeBuilder builder, IReadOnlyList<FileEntry> inFolder)
    {
        var kinds = inFolder.Select(entry => entry.Kind).Distinct().Order().ToList();
        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "b3files-kind");
        builder.AddContent(42, "Kind ");
        builder.OpenElement(43, "select");
        builder.AddAttribute(44, "value", _kind?.ToString() ?? "");
        builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickKind));
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value", "");
        builder.AddContent(48, "All kinds");
        builder.CloseElement();
        foreach (var kind in kinds)
        {
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", kind.ToString());
            builder.AddContent(51, KindName(kind));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildTree(RenderTreeBuilder builder)
    {
        var root = _listedFolder ?? "";
        builder.OpenElement(60, "ul");
        builder.AddAttribute(61, "class", "b3files-tree");
        builder.AddAttribute(62, "aria-label", "Folders");
        builder.AddAttribute(63, "style", "list-style:none;margin:0;padding:0");
        foreach (var folder in Folders())
        {
            var depth = folder.Length == root.Length ? 0 : folder[(root.Length == 0 ? 0 : root.Length + 1)..].Count(c => c == '/') + 1;
            var isCurrent = string.Equals(folder, _shownFolder, StringComparison.OrdinalIgnoreCase);
            builder.OpenElement(64, "li");
            builder.SetKey(folder);
            builder.AddAttribute(65, "style", $"padding-left:{depth}em");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", "b3files-folder" + (isCurrent ? " is-current" : ""));
            builder.AddAttribute(69, "aria-current", isCurrent ? "true" : null);
            builder.AddAttribute(70, "title", folder);
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolder(folder)));
            builder.AddContent(72, folder.Length == root.Length ? FolderLabel(root) : RelativePath.Name(folder));
            if (ShowFileCounts)
            {
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "b3files-folder-count");
                builder.AddContent(75, $" ({Shown(FilesIn(folder)).Count})");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildTile(RenderTreeBuilder builder, FileEntry entry, IReadOnlyList<FileEntry> shown)
    {
        var path = entry.RelativePath;
        var isSelected = _selected.Contains(path);
        var dragID = DragItemID?.Invoke(entry);
        builder.OpenElement(80, "li");
        builder.SetKey(path);
        builder.AddAttribute(81, "class", "b3files-tile" + (isSelected ? " is-selected" : ""));
        builder.AddAttribute(82, "role", "option");
        builder.AddAttribute(83, "aria-selected", isSelected ? "true" : "false");
        builder.AddAttribute(84, "tabindex", "0");
        builder.AddAttribute(85, "title", path);
        builder.AddAttribute(86, "data-path", path);
        builder.AddAttribute(87, "draggable", dragID is null ? null : "true");
        builder.AddAttribute(88, "data-drag-item", dragID);
        builder.AddAttribute(89, "style", "position:relative;width:8rem;padding:0.25rem;cursor:pointer"
            + (isSelected ? ";outline:2px solid currentColor" : ""));
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, click => Select(entry, click, shown)));
        builder.AddAttribute(91, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(entry, shown)));
        builder.AddAttribute(92, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => TileKey(entry, key, shown)));
        builder.AddElementReferenceCapture(93, element => _tiles[path] = element);

        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "b3files-tile-thumb");
        builder.AddAttribute(96, "style", "display:block;height:6rem;overflow:hidden");
        builder.OpenComponent<FileThumb>(97);
        builder.AddComponentParameter(98, nameof(FileThumb.Entry), entry);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(99, "span");
        builder.AddAttribute(100, "class", "b3files-tile-name");
        builder.AddAttribute(101, "style", "display:block;overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
        builder.AddContent(102, entry.Name);
        builder.CloseElement();
        if (TileBadge is not null)
        {
            builder.AddContent(103, TileBadge(entry));
        }

        var context = new FileTileContext(entry, TargetsOf(entry));
        var actions = TileActions
            .Where(action => (!action.IsSingleFileOnly || context.Targets.Count == 1)
                             && (action.IsOffered?.Invoke(context) ?? true))
            .ToList();
        if (actions.Count > 0)
        {
            builder.OpenRegion(104);
            BuildMenu(builder, entry, context, actions);
            builder.CloseRegion();
        }
        builder.CloseElement();
    }

    private void BuildMenu(RenderTreeBuilder builder, FileEntry entry, FileTileContext context, IReadOnlyList<FileTileAction> actions)
    {
        var path = entry.RelativePath;
        var isOpen = string.Equals(_menuFor, path, StringComparison.OrdinalIgnoreCase);
        var menuID = $"{_id}-menu-{Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(path))}";
        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "type", "button");
        builder.AddAttribute(112, "class", "b3files-tile-menu");
        builder.AddAttribute(113, "aria-label", "Actions for " + entry.Name);
        builder.AddAttribute(114, "aria-haspopup", "menu");
        builder.AddAttribute(115, "aria-expanded", isOpen ? "true" : "false");
        builder.AddAttribute(116, "aria-controls", isOpen ? menuID : null);
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(path)));
        builder.AddEventStopPropagationAttribute(118, "onclick", true);
        builder.AddEventStopPropagationAttribute(119, "ondblclick", true);
        builder.AddEventStopPropagationAttribute(120, "onkeydown", true);
        builder.AddContent(121, "⋯");
        builder.CloseElement();
        if (!isOpen)
        {
            return;
        }

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "id", menuID);
        builder.AddAttribute(124, "class", "b3files-tile-actions");
        builder.AddAttribute(125, "role", "menu");
        builder.AddAttribute(126, "style", "position:absolute;z-index:10;display:flex;flex-direction:column;background:#fff;border:1px solid #888");
        builder.AddAttribute(127, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, MenuKey));
        builder.AddEventStopPropagationAttribute(128, "onclick", true);
        builder.AddEventStopPropagationAttribute(129, "ondblclick", true);
        builder.AddEventStopPropagationAttribute(130, "onkeydown", true);
        foreach (var action in actions)
        {
            var reason = action.DisabledReason?.Invoke(context);
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "role", "menuitem");
            builder.AddAttribute(134, "class", "b3files-tile-action");
            builder.AddAttribute(135, "disabled", reason is not null);
            builder.AddAttribute(136, "title", reason ?? action.Hint);
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAction(action, context)));
            builder.AddContent(138, action.LabelFor?.Invoke(context) ?? action.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Every file under the folder, in natural order by path; an error is shown in place of the grid.</summary>
    private async Task Load()
    {
        _listError = null;
        try
        {
            var entries = await Files.ListRecursive(_listedFolder ?? "");
            _entries = [.. entries.OrderBy(entry => entry.RelativePath, NaturalPathOrder.Instance)];
        }
        catch (Exception exception)
        {
            _entries = [];
            _listError = exception.Message;
        }
    }

    /// <summary>Lists the folder again when a change lands under it, on the renderer's thread.</summary>
    private void OnFilesChanged(string changedFolder)
    {
        if (_isDisposed || _listedFolder is null || !RelativePath.IsUnder(changedFolder, _listedFolder))
        {
            return;
        }
        _ = ReloadAfterChange();
    }

    private async Task ReloadAfterChange()
    {
        try
        {
            await InvokeAsync(Reload);
        }
        catch (ObjectDisposedException)
        {
            // The renderer has gone with the page; there is no grid left to list again.
        }
    }

    /// <summary>The files the grid could show: the shown folder's with the tree, all without it.</summary>
    private IReadOnlyList<FileEntry> InFolder() => ShowTree ? FilesIn(_shownFolder) : _entries;

    private IReadOnlyList<FileEntry> FilesIn(string folder) =>
        [.. _entries.Where(entry => string.Equals(RelativePath.Parent(entry.RelativePath), folder, StringComparison.OrdinalIgnoreCase))];

    /// <summary>The files that pass the kind filter and the owner's filter.</summary>
    private IReadOnlyList<FileEntry> Shown(IReadOnlyList<FileEntry> files) =>
        [.. files.Where(entry => (_kind is null || entry.Kind == _kind) && (Filter?.Invoke(entry) ?? true))];

    /// <summary>The folder and every folder below it that holds files, in natural order.</summary>
    private IReadOnlyList<string> Folders()
    {
        var root = _listedFolder ?? "";
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        foreach (var entry in _entries)
        {
            for (var folder = RelativePath.Parent(entry.RelativePath);
                 folder.Length > root.Length && RelativePath.IsUnder(folder, root);
                 folder = RelativePath.Parent(folder))
            {
                folders.Add(folder);
            }
        }
        return [.. folders.Order(NaturalPathOrder.Instance)];
    }

    /// <summary>
    /// The whole selection, in grid order, where the tile is one of several selected; the tile
    /// alone otherwise.
    /// </summary>
    private IReadOnlyList<FileEntry> TargetsOf(FileEntry entry)
    {
        if (!MultiSelect || _selected.Count < 2 || !_selected.Contains(entry.RelativePath))
        {
            return [entry];
        }
        var selected = _entries.Where(file => _selected.Contains(file.RelativePath)).ToList();
        return selected.Count < 2 ? [entry] : selected;
    }

    private string FolderLabel(string folder) =>
        string.Equals(folder, _listedFolder, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(RootLabel)
            ? RootLabel
            : folder.Length == 0 ? "Files" : RelativePath.Name(folder);

    private static string FileCount(int count) => count == 1 ? "1 file" : $"{count} files";

    private static string KindName(FileKind kind) => kind switch
    {
        FileKind.Image => "Images",
        FileKind.Video => "Videos",
        FileKind.Audio => "Audio",
        FileKind.Pdf => "PDFs",
        FileKind.Document => "Documents",
        _ => "Other files",
    };

    private void PickKind(ChangeEventArgs change) =>
        _kind = Enum.TryParse<FileKind>(change.Value?.ToString(), out var kind) ? kind : null;

    private Task OpenFolder(string folder)
    {
        _shownFolder = folder;
        _menuFor = null;
        return CurrentFolderChanged.InvokeAsync(folder);
    }

    /// <summary>
    /// A click selects the tile alone; with several allowed, Ctrl or Cmd adds or removes it and
    /// Shift selects the tiles from the last one clicked to it.
    /// </summary>
    private Task Select(FileEntry entry, MouseEventArgs click, IReadOnlyList<FileEntry> shown)
    {
        _menuFor = null;
        var path = entry.RelativePath;
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (MultiSelect && (click.CtrlKey || click.MetaKey))
        {
            selected.UnionWith(_selected);
            if (!selected.Remove(path))
            {
                selected.Add(path);
            }
            _anchor = path;
        }
        else if (MultiSelect && click.ShiftKey && IndexOf(shown, _anchor) is { } from)
        {
            var to = IndexOf(shown, path)!.Value;
            selected.UnionWith(shown.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).Select(file => file.RelativePath));
        }
        else
        {
            selected.Add(path);
            _anchor = path;
        }
        return ChangeSelection(selected);
    }

    /// <summary>Space selects as a click does, Enter opens.</summary>
    private Task TileKey(FileEntry entry, KeyboardEventArgs key, IReadOnlyList<FileEntry> shown) => key.Key switch
    {
        "Enter" => Open(entry, shown),
        " " => Select(entry, new MouseEventArgs { CtrlKey = key.CtrlKey, MetaKey = key.MetaKey, ShiftKey = key.ShiftKey }, shown),
        _ => Task.CompletedTask,
    };

    private Task ChangeSelection(HashSet<string> selected)
    {
        _selected = selected;
        return SelectedPathsChanged.InvokeAsync(selected);
    }

    private Task Open(FileEntry entry, IReadOnlyList<FileEntry> shown)
    {
        _menuFor = null;
        return OnOpen.InvokeAsync(new FileOpenRequest(entry, shown));
    }

    private void ToggleMenu(string path) =>
        _menuFor = string.Equals(_menuFor, path, StringComparison.OrdinalIgnoreCase) ? null : path;

    private void MenuKey(KeyboardEventArgs key)
    {
        if (key.Key == "Escape")
        {
            _menuFor = null;
        }
    }

    private Task RunAction(FileTileAction action, FileTileContext context)
    {
        _menuFor = null;
        return action.Run(context);
    }

    private async Task ScrollWhenShown()
    {
        if (_scrollTo is not { } path
            || !Shown(InFolder()).Any(entry => string.Equals(entry.RelativePath, path, StringComparison.OrdinalIgnoreCase))
            || !_tiles.TryGetValue(path, out var tile))
        {
            return;
        }
        _scrollTo = null;
        await tile.FocusAsync();
    }

    private static int? IndexOf(IReadOnlyList<FileEntry> files, string? path)
    {
        for (var index = 0; index < files.Count; index++)
        {
            if (string.Equals(files[index].RelativePath, path, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return null;
    }

    /// <summary>Paths compared with runs of digits as numbers and letter case ignored.</summary>
    private sealed class NaturalPathOrder : IComparer<string>
    {
        public static readonly NaturalPathOrder Instance = new();

        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";
            var left = 0;
            var right = 0;
            while (left < x.Length && right < y.Length)
            {
                if (char.IsDigit(x[left]) && char.IsDigit(y[right]))
                {
                    var leftEnd = DigitRunEnd(x, left);
                    var rightEnd = DigitRunEnd(y, right);
                    var leftDigits = x[left..leftEnd].TrimStart('0');
                    var rightDigits = y[right..rightEnd].TrimStart('0');
                    var byNumber = leftDigits.Length != rightDigits.Length
                        ? leftDigits.Length.CompareTo(rightDigits.Length)
                        : string.CompareOrdinal(leftDigits, rightDigits);
                    if (byNumber != 0)
                    {
                        return byNumber;
                    }
                    left = leftEnd;
                    right = rightEnd;
                    continue;
                }
                var byCharacter = char.ToUpperInvariant(x[left]).CompareTo(char.ToUpperInvariant(y[right]));
                if (byCharacter != 0)
                {
                    return byCharacter;
                }
                left++;
                right++;
            }
            return (x.Length - left).CompareTo(y.Length - right);
        }

        private static int DigitRunEnd(string text, int start)
        {
            var end = start;
            while (end < text.Length && char.IsDigit(text[end]))
            {
                end++;
            }
            return end;
        }
    }
}
