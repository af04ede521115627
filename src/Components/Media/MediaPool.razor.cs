/*
 * Shows the media files of one folder in a FileBin grid and keeps a map from path to MediaItem,
 * filled by Load, which drives the tile badges, the filter, the drag IDs, the tile actions and the
 * translation between the grid's path selection and the parent's Guid selection. Changing the
 * owner or the folder resets the view, loads the list and starts a background reconcile.
 * Reconciler Indexed events and folder change events reload the list through InvokeAsync. A
 * selection from the parent is mapped to paths by PathsOf, and grid changes flow back out through
 * PathsChanged and RaiseSelection. Deleting takes two steps: AskDelete opens a confirmation, and
 * ConfirmDelete deletes the files one at a time and keeps any that were not deleted pending.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Media;

/// <summary>
/// The media pool of a pane: the files of one folder in a FileBin grid, with a filter, a
/// selection, tile actions and a delete confirmation.
/// </summary>
public class MediaPool : ComponentBase, IDisposable
{
    /// <summary>
    /// Values for _filter. SetFilter stores whatever the chip bar sends, and MatchesFilter handles
    /// any value other than used, unused or documents the same way as all.
    /// </summary>
    public const string FilterAll = "all";
    public const string FilterUsed = "used";
    public const string FilterUnused = "unused";
    public const string FilterDocuments = "documents";

    /// <summary>
    /// The Selection instance last applied. OnParametersSetAsync compares it by reference, so paths
    /// are rebuilt only when a different set arrives. RaiseSelection also stores its own set here,
    /// so when the parent passes that same set back, the pool does not treat it as a new selection.
    /// </summary>
    IReadOnlySet<Guid>? _lastSelection;
    /// <summary>
    /// Captured by the component reference at sequence 109. It is null before the first render,
    /// which is why every ScrollToPath and Reload call checks it first.
    /// </summary>
    FileBin? _bin;
    /// <summary>
    /// The folder the grid is browsing, bound both ways through CurrentFolder. It is reset to null
    /// when the identity changes, and SelectMatches sets it to the parent folder of the first
    /// match.
    /// </summary>
    string? _currentFolder;
    bool _isRefreshing;
    bool _isDisposed;
    string? _loadError;
    /// <summary>
    /// The message from the last failed tile action or refresh, shown as an alert. Each action
    /// clears it before it runs, so only the newest failure is shown.
    /// </summary>
    string? _callout;
    /// <summary>
    /// The paths waiting for confirmation. While it is non-null the modal stays open. After a
    /// partial failure it holds only the paths that were not deleted.
    /// </summary>
    IReadOnlyList<string>? _pendingDelete;
    string? _pendingUsesLine;
    string? _deleteError;
    bool _isDeleting;
    /// <summary>
    /// Set by ConfirmDelete once a deletion has closed the modal. OnAfterRenderAsync reads it a
    /// single time and then clears it.
    /// </summary>
    bool _isFocusAfterDeletePending;
    /// <summary>
    /// Set by AskDelete so that the render which opens the confirmation moves the focus to its
    /// Cancel button.
    /// </summary>
    bool _isCancelFocusPending;
    ElementReference _cancelDeleteButton;
    FileOpenRequest? _viewing;
    string _filter = FilterAll;
    /// <summary>
    /// Unique for each instance, so the focus script searches only inside this pool's root element.
    /// </summary>
    readonly string _poolID = "vp-media-pool-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Completed after every Load, including the early return for a blank folder and a failed
    /// query, so ShowFile can wait for the list. It is replaced only once it has completed. A task
    /// that is still pending is kept, so anything already waiting on it is released by the next
    /// Load.
    /// </summary>
    TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// OwnerKind, OwnerID and BinFolder together form the identity that triggers a reload. The
    /// owner values are also passed to the reconciler and compared in OnIndexed.
    /// </summary>
    [Parameter] [EditorRequired] public Guid OwnerID { get; set; }
    [Parameter] [EditorRequired] public string OwnerKind { get; set; } = "";
    [Parameter] public string? RootLabel { get; set; }
    /// <summary>
    /// IDs of media items selected in the parent. A file without a MediaItem has no ID, so it
    /// cannot appear here and is kept in _unindexedSelection instead.
    /// </summary>
    [Parameter] public IReadOnlySet<Guid> Selection { get; set; } = new HashSet<Guid>();
    [Parameter] public EventCallback<IReadOnlySet<Guid>> SelectionChanged { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<MediaItem>> OnSelectedItemsChanged { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<MediaItem>> OnAddToStoryboard { get; set; }
    [Parameter] public EventCallback<(MediaItem, MediaUseTarget)> OnUseAs { get; set; }
    [Parameter] public EventCallback<string> OnReveal { get; set; }
    [Parameter] public string? CharacterTargetName { get; set; }
    [Parameter] public string? LocationTargetName { get; set; }
    [Parameter] public string? LocationViewTargetName { get; set; }
    [Parameter] public string? PropTargetName { get; set; }
    [Parameter] public string? StyleReferenceTargetName { get; set; }
    /// <summary>
    /// Given the IDs of media items, returns a line about where they are used. When the line is
    /// null, the confirmation leaves out both the uses paragraph and the consequence paragraph.
    /// </summary>
    [Parameter] public Func<IReadOnlyList<Guid>, string>? UsesOf { get; set; }
    [Parameter] public Storyboard? Storyboard { get; set; }
    /// <summary>
    /// Copies of items keyed by ID. Freshest prefers these over the pool's loaded copies when
    /// checking style stamps and tool names.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem>? MediaByID { get; set; }

    [Inject] IErrorLogger Logger { get; set; } = null!;
    [Inject] VideoProducerScript Script { get; set; } = null!;
    [Inject] IServiceProvider Provider { get; set; } = null!;

    /// <summary>The folder whose media the pool shows.</summary>
    [Parameter] [EditorRequired] public string BinFolder { get; set; } = "";

    [Inject] IFileQueries FileQueries { get; set; } = null!;
    [Inject] IFileCommands Files { get; set; } = null!;
    [Inject] IFileChangeSource Changes { get; set; } = null!;
    /// <summary>
    /// Reconciles the media item list with the folder and raises Indexed with an owner. OnIndexed
    /// turns that event into a reload for this pool's owner.
    /// </summary>
    [Inject] IMediaOverlayReconciler Reconciler { get; set; } = null!;
    [Inject] IMediaItemCommands ItemCommands { get; set; } = null!;
    [Inject] IMediaItemQueries ItemQueries { get; set; } = null!;

    /// <summary>The filter chips shown in the pool's toolbar.</summary>
    static readonly IReadOnlyList<FilterChip<string>> _filterChips = new List<FilterChip<string>>
    {
        new(FilterAll, "All"),
        new(FilterUsed, "Used"),
        new(FilterUnused, "Unused"),
        new(FilterDocuments, "Documents")
    };

    /// <summary>The <see cref="MediaItem"/> behind each media file in <see cref="BinFolder"/>, by path.</summary>
    Dictionary<string, MediaItem> _byPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Selected paths that have no media item yet.</summary>
    HashSet<string> _unindexedSelection = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The paths behind the current selection.</summary>
    IReadOnlySet<string> _selectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Renders, in order: the header with Refresh, an optional tool warning, the action and load
    /// callouts, and the FileBin grid wired to this pool's filter, badges, actions and selection.
    /// Then, when open, it renders the delete confirmation and the media viewer. Every sequence
    /// number is a fixed literal for its call site, including inside the conditional blocks and the
    /// nested fragments, which Blazor's diff needs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _poolID);
        builder.AddAttribute(2, "class", "vp-media-pool");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vp-media-pool-head");
        builder.AddMarkupContent(5, "<h2 id=\"vp-pane-media-h\" class=\"vp-pane-title\">Media</h2> ");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "id", "vp-media-refresh");
        builder.AddAttribute(9, "class", "vp-btn vp-btn-tiny");
        // Disabled while Refresh runs, so a second click cannot start another reconcile while one
        // is still in progress.
        builder.AddAttribute(10, "disabled", _isRefreshing);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddContent(12, _isRefreshing ? "Refreshing…" : "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        var toolNames = ToolNames;
        // The warning appears only when the pool's items name at least two tools. ToolNames may
        // also return null, which shows nothing.
        if (toolNames is not null && toolNames.Count > 1)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "id", "vp-media-tools-warning");
            builder.AddAttribute(15, "class", "vp-callout vp-callout-warning");
            builder.AddAttribute(16, "role", "status");
            builder.AddMarkupContent(17, "<svg class=\"vp-callout-icon\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><path d=\"M8 1.75l6.5 12H1.5z\"></path><path d=\"M8 6.5v3.25\"></path><path d=\"M8 11.75v.5\"></path></svg> ");
            builder.OpenElement(18, "p");
            builder.AddContent(19, "Images here were made with ");
            builder.AddContent(20, toolNames.Count);
            builder.AddContent(21, " tools: ");
            builder.AddContent(22, string.Join(", ", toolNames));
            builder.AddContent(23, ". Pictures from different tools rarely match.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Action and refresh failures appear here. Load failures have their own callout below, so
        // both can be shown at once.
        if (_callout is not null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "vp-callout vp-callout-critical");
            builder.AddAttribute(26, "role", "alert");
            builder.AddMarkupContent(27, "<span class=\"vp-callout-glyph\" aria-hidden=\"true\">!</span> ");
            builder.OpenElement(28, "p");
            builder.AddContent(29, _callout);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_loadError is not null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "vp-callout vp-callout-critical");
            builder.AddAttribute(32, "role", "alert");
            builder.AddMarkupContent(33, "<span class=\"vp-callout-glyph\" aria-hidden=\"true\">!</span> ");
            builder.OpenElement(34, "p");
            builder.AddContent(35, "The media list could not be loaded: ");
            builder.AddContent(36, _loadError);
            builder.AddContent(37, " ");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "vp-btn vp-btn-tiny");
            // Try again calls Load directly. It queries the list again without reconciling the
            // folder, unlike the Refresh button.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddContent(42, "Try again");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<FileBin>(43);
        builder.AddComponentParameter(44, "Folder", BinFolder);
        builder.AddComponentParameter(45, "RootLabel", RootLabelText);
        builder.AddComponentParameter(46, "Label", "Media files");
        builder.AddComponentParameter(47, "ShowKindFilter", false);
        builder.AddComponentParameter(48, "ShowFileCounts", true);
        builder.AddComponentParameter(49, "MultiSelect", true);
        // The grid calls MatchesFilter for each entry, and the check reads _filter at call time,
        // so a chip change takes effect on the next render.
        builder.AddComponentParameter(50, "Filter", new Func<FileEntry, bool>(MatchesFilter));
        builder.AddComponentParameter(51, "TileBadge", Overlay);
        builder.AddComponentParameter(52, "TileActions", TileActions);
        // Only files that have a MediaItem get a drag ID. For other files DragItemFor returns
        // null.
        builder.AddComponentParameter(53, "DragItemID", new Func<FileEntry, string?>(DragItemFor));
        // _selectedPaths is always replaced with a new set and never changed in place, so the grid
        // receives a new instance whenever the selection changes.
        builder.AddComponentParameter(54, "SelectedPaths", _selectedPaths);
        builder.AddComponentParameter(55, "SelectedPathsChanged",
            EventCallback.Factory.Create<IReadOnlySet<string>>(this, PathsChanged));
        builder.AddComponentParameter(56, "OnOpen", EventCallback.Factory.Create<FileOpenRequest>(this, Open));
        builder.AddComponentParameter(57, "CurrentFolder", _currentFolder);
        builder.AddComponentParameter(58, "CurrentFolderChanged",
            EventCallback.Factory.Create<string>(this, value => _currentFolder = value));
        builder.AddAttribute(59, "ToolbarContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<FilterChipBar<string>>(60);
            toolbar.AddComponentParameter(61, "Label", "Show");
            toolbar.AddComponentParameter(62, "Items", _filterChips);
            toolbar.AddComponentParameter(63, "Selected", _filter);
            toolbar.AddComponentParameter(64, "SelectedChanged", EventCallback.Factory.Create<string>(this, SetFilter));
            toolbar.CloseComponent();
            toolbar.AddMarkupContent(65, " ");
            toolbar.OpenElement(66, "button");
            toolbar.AddAttribute(67, "type", "button");
            toolbar.AddAttribute(68, "id", "vp-media-delete");
            toolbar.AddAttribute(69, "class", "vp-btn vp-btn-tiny vp-media-delete");
            // Disabled when nothing is selected or while a deletion is running.
            toolbar.AddAttribute(70, "disabled", _selectedPaths.Count == 0 || _isDeleting);
            toolbar.AddAttribute(71, "aria-label", DeleteButtonName);
            // The tooltip appears only when nothing is selected. A null value leaves the attribute
            // out.
            toolbar.AddAttribute(72, "title", _selectedPaths.Count == 0 ? "Select files to delete" : null);
            toolbar.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDeleteSelection));
            toolbar.AddMarkupContent(74, "<svg class=\"vp-media-delete-icon\" aria-hidden=\"true\" focusable=\"false\" width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><path d=\"M2.5 4.5h11\"></path><path d=\"M6 4.5V3a1 1 0 0 1 1-1h2a1 1 0 0 1 1 1v1.5\"></path><path d=\"M3.5 4.5l.8 9a1 1 0 0 0 1 .9h5.4a1 1 0 0 0 1-.9l.8-9\"></path><path d=\"M6.5 7.5v4M9.5 7.5v4\"></path></svg> ");
            toolbar.OpenElement(75, "span");
            toolbar.AddContent(76, DeleteButtonText);
            toolbar.CloseElement();
            toolbar.CloseElement();
        }));
        // The grid passes in the folder being shown. When a reveal handler exists, the folder path
        // becomes a button that asks the host to open it.
        builder.AddAttribute(77, "EmptyContent", (RenderFragment<string>)(folder => empty =>
        {
            empty.OpenElement(78, "p");
            empty.AddAttribute(79, "class", "vp-hint vp-media-empty");
            empty.AddContent(80, "Drop images and videos into ");
            if (OnReveal.HasDelegate)
            {
                empty.OpenElement(81, "button");
                empty.AddAttribute(82, "type", "button");
                empty.AddAttribute(83, "class", "vp-link-button vp-path-link");
                empty.AddAttribute(84, "aria-label", "Open " + FolderText(folder) + " in the file manager");
                empty.AddAttribute(85, "title", "Open in the file manager");
                empty.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealFolder(folder)));
                empty.OpenElement(87, "code");
                empty.AddAttribute(88, "class", "vp-path-code");
                empty.AddContent(89, FolderText(folder));
                empty.CloseElement();
                empty.AddContent(90, ".");
                empty.CloseElement();
            }
            else
            {
                empty.OpenElement(91, "code");
                empty.AddAttribute(92, "class", "vp-path-code");
                empty.AddContent(93, FolderText(folder));
                empty.CloseElement();
                empty.AddContent(94, ".");
            }
            empty.CloseElement();
        }));
        builder.AddAttribute(95, "NoMatchesContent", (RenderFragment<string>)(context => noMatches =>
        {
            noMatches.OpenElement(96, "p");
            noMatches.AddAttribute(97, "class", "vp-hint vp-media-no-match");
            noMatches.AddContent(98, EmptyFilterText + " ");
            // Under All, MatchesFilter rejects only documents, so when nothing matches the link
            // offers Documents. Under any other filter the link resets to All.
            if (_filter == FilterAll)
            {
                noMatches.OpenElement(99, "button");
                noMatches.AddAttribute(100, "type", "button");
                noMatches.AddAttribute(101, "class", "vp-link-button");
                noMatches.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(FilterDocuments)));
                noMatches.AddContent(103, "Show documents");
                noMatches.CloseElement();
            }
            else
            {
                noMatches.OpenElement(104, "button");
                noMatches.AddAttribute(105, "type", "button");
                noMatches.AddAttribute(106, "class", "vp-link-button");
                noMatches.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(FilterAll)));
                noMatches.AddContent(108, "Show all");
                noMatches.CloseElement();
            }
            noMatches.CloseElement();
        }));
        // Gives this pool access to the grid's ScrollToPath and Reload.
        builder.AddComponentReferenceCapture(109, reference => _bin = (FileBin)reference);
        builder.CloseComponent();

        // The confirmation is shown only while _pendingDelete is set. CancelDelete and a fully
        // successful ConfirmDelete are what clear it.
        if (_pendingDelete is not null)
        {
            builder.OpenComponent<ModalShell>(110);
            builder.AddComponentParameter(111, "Title", DeleteTitle);
            // Closing goes through CancelDelete, which does nothing while a deletion is running,
            // so the modal cannot be dismissed mid-delete.
            builder.AddComponentParameter(112, "OnClose", EventCallback.Factory.Create(this, CancelDelete));
            builder.AddAttribute(113, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(114, "p");
                // The wording depends on the count. For example, two pending paths use the plural
                // sentence.
                body.AddContent(115, _pendingDelete?.Count == 1
                    ? "This removes the file from the folder. It cannot be undone."
                    : "This removes the files from their folders. It cannot be undone.");
                body.CloseElement();
                if (_pendingUsesLine is not null)
                {
                    body.OpenElement(116, "p");
                    body.AddAttribute(117, "id", "vp-media-delete-uses");
                    body.AddAttribute(118, "class", "vp-hint vp-media-delete-uses");
                    body.AddContent(119, _pendingUsesLine);
                    body.CloseElement();
                    body.AddMarkupContent(120, " ");
                    body.AddMarkupContent(121, "<p id=\"vp-media-delete-consequence\" class=\"vp-hint vp-media-delete-consequence\">Those cards will show an empty image slot.</p>");
                }
                if (_deleteError is not null)
                {
                    body.OpenElement(122, "div");
                    body.AddAttribute(123, "class", "vp-callout vp-callout-critical");
                    body.AddAttribute(124, "role", "alert");
                    body.AddMarkupContent(125, "<span class=\"vp-callout-glyph\" aria-hidden=\"true\">!</span> ");
                    body.OpenElement(126, "p");
                    body.AddContent(127, _deleteError);
                    body.CloseElement();
                    body.CloseElement();
                }
            }));
            builder.AddAttribute(128, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(129, "button");
                footer.AddAttribute(130, "type", "button");
                footer.AddAttribute(131, "id", "vp-media-delete-cancel");
                footer.AddAttribute(132, "class", "vp-btn");
                footer.AddAttribute(133, "disabled", _isDeleting);
                footer.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                // Captured so OnAfterRenderAsync can move the focus to Cancel right after the
                // confirmation opens.
                footer.AddElementReferenceCapture(135, element => _cancelDeleteButton = element);
                footer.AddContent(136, "Cancel");
                footer.CloseElement();
                footer.AddMarkupContent(137, " ");
                footer.OpenElement(138, "button");
                footer.AddAttribute(139, "type", "button");
                footer.AddAttribute(140, "id", "vp-media-delete-confirm");
                footer.AddAttribute(141, "class", "vp-btn vp-btn-danger");
                footer.AddAttribute(142, "disabled", _isDeleting);
                footer.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                footer.AddContent(144, _isDeleting ? "Deleting…" : "Delete");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The viewer receives the folder's files and the starting entry from the open request.
        // Closing it clears _viewing.
        if (_viewing is { } viewing)
        {
            builder.OpenComponent<MediaViewerDialog>(145);
            builder.AddComponentParameter(146, "Files", viewing.FolderFiles);
            builder.AddComponentParameter(147, "Start", viewing.Entry);
            builder.AddComponentParameter(148, "OnClose", EventCallback.Factory.Create(this, () => _viewing = null));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>The latest copy of <paramref name="item"/> the page holds, or the item itself.</summary>
    MediaItem Freshest(MediaItem item) =>
        MediaByID is not null && MediaByID.TryGetValue(item._id, out var fresher) ? fresher : item;

    /// <summary>
    /// Returns false when there is no item or no storyboard, so files without an item never get the
    /// Earlier style badge.
    /// </summary>
    bool IsMadeWithEarlierStyle(MediaItem? item) =>
        item is not null && Storyboard is not null && StyleStamps.IsMadeWithEarlierStyle(Freshest(item), Storyboard);

    /// <summary>
    /// Recomputed on every render over all loaded items, each replaced by its fresher copy when one
    /// exists.
    /// </summary>
    IReadOnlyList<string>? ToolNames => StyleStamps.ToolNames(_byPath.Values.Select(Freshest));

    /// <summary>
    /// Falls back to the last segment of BinFolder when no RootLabel is given or it is only
    /// whitespace.
    /// </summary>
    string RootLabelText => string.IsNullOrWhiteSpace(RootLabel) ? RelativePath.Name(BinFolder) : RootLabel;

    string DeleteButtonText => _selectedPaths.Count == 0 ? "Delete" : $"Delete {_selectedPaths.Count}";

    /// <summary>
    /// The accessible name keeps the number in step with the grammar. For example, 3 selected gives
    /// "Delete the 3 selected files" and 1 gives "Delete the selected file".
    /// </summary>
    string DeleteButtonName
    {
        get
        {
            var count = _selectedPaths.Count;
            return count switch
            {
                0 => "Delete selected files",
                1 => "Delete the selected file",
                _ => $"Delete the {count} selected files"
            };
        }
    }

    /// <summary>
    /// With one pending path the title names that file. Otherwise it shows the count, for example
    /// "Delete 4 files?".
    /// </summary>
    string DeleteTitle => _pendingDelete is { Count: 1 }
        ? "Delete " + RelativePath.Name(_pendingDelete[0]) + "?"
        : $"Delete {_pendingDelete?.Count} files?";

    /// <summary>
    /// The default branch covers All. Under All, only documents are hidden, so an empty result
    /// there means the folder holds only documents.
    /// </summary>
    string EmptyFilterText => _filter switch
    {
        FilterUsed => "No used files in this folder.",
        FilterUnused => "No unused files in this folder.",
        FilterDocuments => "No documents in this folder.",
        _ => "Only documents in this folder; they show under Documents."
    };

    /// <summary>
    /// Turns the relative folder into the path shown to the user, using the service provider.
    /// </summary>
    string FolderText(string folder) => MediaPaths.DisplayPathOf(Provider, folder);

    /// <summary>
    /// Leaves out selected paths that have no media item.
    /// </summary>
    IEnumerable<MediaItem> SelectedItems =>
        _selectedPaths.Select(path => _byPath.GetValueOrDefault(path)).OfType<MediaItem>();

    /// <summary>
    /// True when at least one selected indexed file is not marked as used.
    /// </summary>
    bool SelectionHasUnused => SelectedItems.Any(item => !item.IsUsed);

    MediaItem? ItemFor(FileEntry entry) => _byPath.GetValueOrDefault(entry.RelativePath);

    /// <summary>
    /// Anything other than image, video or audio counts as a document, including any other kind
    /// FileKind may have.
    /// </summary>
    static bool IsDocument(FileKind kind) =>
        kind is not (FileKind.Image or FileKind.Video or FileKind.Audio);

    /// <summary>
    /// An entry without a media item counts as unused. For example, a new image that has not been
    /// indexed yet shows under All and Unused but not under Used.
    /// </summary>
    bool MatchesFilter(FileEntry entry) => MatchesFilter(entry.Kind, ItemFor(entry)?.IsUsed ?? false);

    /// <summary>
    /// Documents show only under the Documents filter, and media never shows there. For example, a
    /// used video passes All and Used, fails Unused and Documents.
    /// </summary>
    bool MatchesFilter(FileKind kind, bool isUsed)
    {
        var isDocument = IsDocument(kind);
        if (_filter == FilterDocuments)
            return isDocument;
        if (isDocument)
            return false;

        return _filter switch
        {
            FilterUsed => isUsed,
            FilterUnused => !isUsed,
            _ => true
        };
    }

    /// <summary>
    /// Passes the media item's ID through DragIDs.Media.
    /// </summary>
    string? DragItemFor(FileEntry entry) => ItemFor(entry) is { } item ? DragIDs.Media(item._id) : null;

    /// <summary>
    /// The grid calls this for each tile, and the badge reflects the item found for its path at
    /// that moment.
    /// </summary>
    RenderFragment<FileEntry> Overlay => entry => OverlayFor(ItemFor(entry));

    RenderFragment OverlayFor(MediaItem? item) => overlay =>
    {
        // A tile without an item is styled as unused.
        var isUsed = item?.IsUsed ?? false;
        overlay.OpenElement(149, "span");
        overlay.AddAttribute(150, "class", "vp-media-overlay" + (isUsed ? " is-used" : " is-unused"));
        if (isUsed)
            overlay.AddMarkupContent(151, "<span class=\"vp-media-used-badge\">&#10003; Used</span>");
        if (IsMadeWithEarlierStyle(item))
            overlay.AddMarkupContent(152, "<span class=\"vp-media-style-badge\" title=\"Made with an earlier style: the Base prompt's style or style reference has changed since.\">Earlier style</span>");
        // The caption is also set as the title attribute, so the full text is available on hover.
        if (!string.IsNullOrWhiteSpace(item?.Caption))
        {
            overlay.OpenElement(153, "span");
            overlay.AddAttribute(154, "class", "vp-media-caption");
            overlay.AddAttribute(155, "title", item.Caption);
            overlay.AddContent(156, item.Caption);
            overlay.CloseElement();
        }
        overlay.CloseElement();
    };

    /// <summary>
    /// A tile acts on the whole selection only when more than one path is selected and the tile is
    /// one of them. In every other case an action applies to that tile alone.
    /// </summary>
    bool ActsOnSelection(FileEntry entry) =>
        _selectedPaths.Count > 1 && _selectedPaths.Contains(entry.RelativePath);

    /// <summary>
    /// For a multi-selection, Mark as used is offered when any selected item is unused, even on a
    /// tile that is already used. For example, with three selected and one unused, every selected
    /// tile offers Mark as used.
    /// </summary>
    bool OffersMarkUsed(FileEntry entry)
    {
        if (ItemFor(entry) is not { } item)
            return false;

        return ActsOnSelection(entry) ? SelectionHasUnused : !item.IsUsed;
    }

    /// <summary>
    /// Uses the single label for zero or one target. Otherwise it formats the count into {0} with
    /// the invariant culture, so 3 targets with "Mark {0} as used" gives "Mark 3 as used".
    /// </summary>
    static string CountedLabel(string single, string many, IReadOnlyList<FileEntry> targets) =>
        targets.Count <= 1 ? single : string.Format(CultureInfo.InvariantCulture, many, targets.Count);

    /// <summary>
    /// Built again each time it is read, so the actions follow the current callbacks and target
    /// names.
    /// </summary>
    IReadOnlyList<FileTileAction> TileActions
    {
        get
        {
            // The two mark predicates are complementary for indexed tiles: exactly one of Mark as
            // used and Mark as unused passes. Tiles without an item get neither.
            var actions = new List<FileTileAction>
            {
                new FileTileAction("Mark as used",
                    context => ThenRender(Mark(context.Targets, true)),
                    context => OffersMarkUsed(context.InvokedOn),
                    null, null, false,
                    context => CountedLabel("Mark as used", "Mark {0} as used", context.Targets)),
                new FileTileAction("Mark as unused",
                    context => ThenRender(Mark(context.Targets, false)),
                    context => ItemFor(context.InvokedOn) is not null && !OffersMarkUsed(context.InvokedOn),
                    null, null, false,
                    context => CountedLabel("Mark as unused", "Mark {0} as unused", context.Targets))
            };

            // Offered for any indexed tile. When no target is an image, it supplies the text
            // "Keyframes take images", and AddToStoryboard repeats the same check when run.
            if (OnAddToStoryboard.HasDelegate)
            {
                actions.Add(new FileTileAction("Add to storyboard",
                    context => ThenRender(AddToStoryboard(context.Targets)),
                    context => ItemFor(context.InvokedOn) is not null,
                    null,
                    context => ItemsFor(context.Targets).Any(item => item.Kind == FileKind.Image)
                        ? null
                        : "Keyframes take images",
                    false,
                    context => CountedLabel("Add to storyboard", "Add {0} to storyboard", context.Targets)));
            }

            // The prop entry is added only when PropTargetName is not null. The other Use as
            // entries are always added when OnUseAs has a handler.
            if (OnUseAs.HasDelegate)
            {
                actions.Add(UseAsAction("Use as 3-panel sheet", MediaUseTarget.CharacterImage, CharacterTargetName, "character"));
                actions.Add(UseAsAction("Use as starter image", MediaUseTarget.CharacterStarter, CharacterTargetName, "character"));
                actions.Add(UseAsAction("Use as location image", MediaUseTarget.LocationImage, LocationTargetName, "location"));
                actions.Add(UseAsAction("Use as view image", MediaUseTarget.LocationViewImage, LocationViewTargetName, "view"));
                if (PropTargetName is not null)
                    actions.Add(UseAsAction("Use as prop image", MediaUseTarget.PropImage, PropTargetName, "prop"));
                actions.Add(UseAsAction("Use as style reference", MediaUseTarget.StyleReference, StyleReferenceTargetName, "storyboard"));
            }

            if (OnReveal.HasDelegate)
            {
                // Only one tile can be revealed at a time. Reveal does nothing for more than one
                // target.
                actions.Add(new FileTileAction("Reveal Folder",
                    context => ThenRender(Reveal(context.Targets)),
                    null, null, null, true, null));
            }

            // Always present, including for files without a media item, because deletion works by
            // path.
            actions.Add(new FileTileAction("Delete",
                context => ThenRender(AskDelete(context.Targets.Select(target => target.RelativePath).ToList())),
                null, null, null, false,
                context => CountedLabel("Delete", "Delete {0} files", context.Targets)));
            return actions;
        }
    }

    /// <summary>
    /// Offered only on indexed images. A non-empty target name gives "Sets the image on" plus the
    /// name. Exactly "" gives the text "Add a … first". A null name gives neither text.
    /// </summary>
    FileTileAction UseAsAction(string label, MediaUseTarget target, string? targetName, string cardKind) =>
        new FileTileAction(label,
            context => ThenRender(UseAs(context.Targets, target)),
            context => IsIndexedImage(context.InvokedOn),
            string.IsNullOrEmpty(targetName) ? null : "Sets the image on " + targetName,
            _ => targetName == "" ? "Add a " + cardKind + " first" : null,
            true,
            null);

    /// <summary>
    /// Re-renders this pool after the action finishes, so callouts and reloaded badges appear. If
    /// the action throws, the exception propagates and the render is skipped.
    /// </summary>
    async Task ThenRender(Task action)
    {
        await action;
        StateHasChanged();
    }

    bool IsIndexedImage(FileEntry entry) => ItemFor(entry) is { } item && item.Kind == FileKind.Image;

    /// <summary>
    /// Drops entries that have no media item, so a list of unindexed files gives an empty list.
    /// </summary>
    IReadOnlyList<MediaItem> ItemsFor(IReadOnlyList<FileEntry> targets) =>
        targets.Select(ItemFor).OfType<MediaItem>().ToList();

    /// <summary>
    /// Both handlers are removed in Dispose. They may be called while the component is busy, so
    /// each one checks _isDisposed first.
    /// </summary>
    protected override void OnInitialized()
    {
        Reconciler.Indexed += OnIndexed;
        Changes.Changed += OnFolderChanged;
    }

    /// <summary>The <see cref="OwnerKind"/>, <see cref="OwnerID"/> and <see cref="BinFolder"/> the pool has loaded.</summary>
    /// <remarks>
    /// Initialized to "", which no identity equals, so the first render loads.
    /// </remarks>
    string _loadedFor = "";

    /// <summary>
    /// Reloads when the folder or owner changes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // For example, owner kind K, owner ID G and folder a/b give "K|G|a/b". A change in any of
        // the three parts runs the setup block again.
        var identity = $"{OwnerKind}|{OwnerID}|{BinFolder}";
        if (_loadedFor != identity)
        {
            _loadedFor = identity;
            // Resets the filter, the browsed folder and the open viewer, so nothing from the
            // previous folder carries over.
            _filter = FilterAll;
            _currentFolder = null;
            _viewing = null;
            if (_loaded.Task.IsCompleted)
                _loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _unindexedSelection.Clear();
            // Clearing this makes the selection block below map Selection against the newly loaded
            // items.
            _lastSelection = null;
            // Load is awaited, so the list exists before the first selection mapping.
            // ReconcileThenReload is not awaited: it runs in the background and reloads again when
            // it finishes.
            await Load();
            ReconcileThenReload();
        }

        if (!ReferenceEquals(_lastSelection, Selection))
        {
            // Unindexed paths are dropped only when the IDs actually differ, so a parent that
            // passes back the same IDs in a new set keeps them selected.
            if (_lastSelection is not null && !_lastSelection.SetEquals(Selection))
                _unindexedSelection.Clear();
            _lastSelection = Selection;
            _selectedPaths = PathsOf(Selection);
        }
    }

    /// <summary>
    /// The paths <paramref name="selection"/> means against the current data.
    /// </summary>
    IReadOnlySet<string> PathsOf(IReadOnlySet<Guid> selection)
    {
        // Starts from the unindexed paths and adds the path of each loaded item whose ID is
        // selected. IDs with no loaded item are ignored.
        var paths = new HashSet<string>(_unindexedSelection, StringComparer.OrdinalIgnoreCase);
        foreach (var item in _byPath.Values.Where(item => selection.Contains(item._id)))
            paths.Add(item.RelativePath);

        return paths;
    }

    /// <summary>
    /// Loads the media items in the folder, leaving out missing ones.
    /// </summary>
    async Task Load()
    {
        _loadError = null;
        // A blank folder queries nothing but still completes _loaded, so ShowFile does not wait
        // out its timeout.
        if (string.IsNullOrWhiteSpace(BinFolder))
        {
            _loaded.TrySetResult();
            return;
        }

        try
        {
            var items = await ItemQueries.UnderFolder(BinFolder);
            // Missing items are skipped, and paths that differ only in case keep the first item.
            // For example, A/x.png and a/X.png produce one entry.
            _byPath = items
                .Where(item => !item.IsMissing)
                .GroupBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Runs after the new map is in place, so the selection check uses the fresh items.
            await ReconcileSelection();
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not load the media list.");
            // _byPath keeps its previous content, because it is assigned only after the query
            // succeeds.
            _loadError = ex.Message;
        }
        finally
        {
            _loaded.TrySetResult();
        }
    }

    /// <summary>Shows a file from the FileBin grid in the media viewer.</summary>
    void Open(FileOpenRequest request)
    {
        _viewing = request;
    }

    /// <summary>
    /// The longest time <see cref="ShowFile"/> waits for the folder to load.
    /// </summary>
    public static readonly TimeSpan ShowFileWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Selects the cards of the files matching <paramref name="reference"/> and scrolls to the
    /// first, returning the number of matches.
    /// </summary>
    public async Task<int> ShowFile(string reference)
    {
        // An empty or whitespace reference matches nothing.
        if (string.IsNullOrWhiteSpace(reference))
            return 0;
        try
        {
            // Waits at most ShowFileWait for a load to complete. When the wait times out, it
            // reports no matches.
            await _loaded.Task.WaitAsync(ShowFileWait);
        }
        catch (TimeoutException)
        {
            return 0;
        }

        var selected = 0;
        // Runs the selection in the renderer's context, because it changes component state and
        // renders. The count is passed out through the captured variable.
        await InvokeAsync(async () =>
        {
            selected = await SelectMatches(reference);
        });
        return selected;
    }

    /// <summary>
    /// Selects the files matching <paramref name="reference"/> and scrolls the first into view,
    /// or nothing when there is no match.
    /// </summary>
    async Task<int> SelectMatches(string reference)
    {
        // Backslashes become slashes before normalizing, so "shots\a.png" and "shots/a.png" name
        // the same file.
        var normalized = RelativePath.Normalize(reference.Replace('\\', '/'));
        if (normalized.Length == 0)
            return 0;

        // A reference with a folder must match the path; a bare name matches in any folder.
        var isBareName = normalized.IndexOf('/') < 0;
        var candidates = await CandidatesForShowFile();
        // A bare name is compared with the file-name part of each candidate, and a path with the
        // whole relative path, both ignoring case. Natural ordering decides which match is first.
        var matches = candidates.Where(file => isBareName
                ? RelativePath.Name(file.RelativePath).Equals(normalized, StringComparison.OrdinalIgnoreCase)
                : file.RelativePath.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file.RelativePath, NaturalOrder.Instance)
            .ToList();
        if (matches.Count == 0)
            return 0;

        // Switch the filter when it hides a match, so its card is rendered and can be selected.
        if (matches.Any(file => !MatchesFilter(file.Kind, file.IsUsed)))
            _filter = matches.All(file => IsDocument(file.Kind)) ? FilterDocuments : FilterAll;
        // Opens the folder of the first match, so its card can be scrolled to.
        _currentFolder = RelativePath.Parent(matches[0].RelativePath);
        // Goes through the same path as a grid selection, so the IDs and unindexed paths are split
        // and raised to the parent.
        await PathsChanged(matches.Select(file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // Queues a render with the new filter, folder and selection before the scroll is
        // requested.
        StateHasChanged();
        if (_bin is not null)
            await _bin.ScrollToPath(matches[0].RelativePath);

        return matches.Count;
    }

    /// <summary>
    /// The pool's media items, plus every other file listed under the folder as unused.
    /// </summary>
    async Task<List<(string RelativePath, FileKind Kind, bool IsUsed)>> CandidatesForShowFile()
    {
        // Items carry their real used flag. Files found only by listing the folder are added as
        // unused.
        var candidates = _byPath.Values
            .Select(item => (item.RelativePath, item.Kind, item.IsUsed))
            .ToList();
        if (string.IsNullOrWhiteSpace(BinFolder))
            return candidates;

        try
        {
            // Skips paths already in the map and removes duplicate listings, ignoring case.
            var files = await FileQueries.ListRecursive(BinFolder);
            candidates.AddRange(files
                .Where(entry => !_byPath.ContainsKey(entry.RelativePath))
                .DistinctBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
                .Select(entry => (entry.RelativePath, entry.Kind, false)));
        }
        catch (Exception ex)
        {
            // A listing failure is only logged, and the search continues with the loaded items
            // alone.
            Logger.AddToErrorLog(ex, "Could not list the media folder to find a file.");
        }

        return candidates;
    }

    /// <summary>
    /// Drops the identifiers of media no longer in the pool, adds those of selected paths that
    /// now have an item, and raises the change when anything differs.
    /// </summary>
    async Task ReconcileSelection()
    {
        // Keeps only the selected IDs that still belong to a loaded item.
        var inPool = new HashSet<Guid>(Selection.Where(id =>
            _byPath.Values.Any(item => item._id == id)));

        // Paths selected before they had an item and now indexed move into the ID selection. For
        // example, a just-dropped image selected before the reconcile finished gains its ID here.
        var released = _unindexedSelection.Where(_byPath.ContainsKey).ToList();
        foreach (var path in released)
        {
            _unindexedSelection.Remove(path);
            inPool.Add(_byPath[path]._id);
        }

        // Compares with Selection, so no event is raised when nothing was dropped and nothing
        // moved in.
        if (inPool.SetEquals(Selection) && released.Count == 0)
            return;

        await RaiseSelection(inPool);
    }

    /// <summary>Accepts a new selection from the FileBin grid, raising SelectionChanged with the matching identifiers.</summary>
    async Task PathsChanged(IReadOnlySet<string> paths)
    {
        // Paths without an item are kept aside, because they cannot be expressed as IDs.
        _unindexedSelection = paths.Where(path => !_byPath.ContainsKey(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var selection = paths.Where(_byPath.ContainsKey)
            .Select(path => _byPath[path]._id)
            .ToHashSet();
        await RaiseSelection(selection);
    }

    /// <summary>
    /// Remembers and raises a selection this pool built itself.
    /// </summary>
    async Task RaiseSelection(HashSet<Guid> selection)
    {
        // Stored before raising, so when the parent passes this same set back, the reference check
        // matches and the path mapping is not redone.
        _lastSelection = selection;
        _selectedPaths = PathsOf(selection);
        // SelectionChanged is raised first, then the matching items. Both are awaited in that
        // order.
        await SelectionChanged.InvokeAsync(selection);
        await OnSelectedItemsChanged.InvokeAsync(
            _byPath.Values.Where(item => selection.Contains(item._id)).ToList());
    }

    /// <summary>
    /// Applies a filter-chip change.
    /// </summary>
    void SetFilter(string filter)
    {
        _filter = filter;
    }

    /// <summary>
    /// Marks each target's media item as used or unused, then reloads.
    /// </summary>
    async Task Mark(IReadOnlyList<FileEntry> targets, bool used)
    {
        // Marks are set one at a time. If one fails, the ones before it stay applied, and the
        // reload in the catch block shows that state. The callout is set after the reload.
        _callout = null;
        try
        {
            foreach (var item in ItemsFor(targets))
                await ItemCommands.SetUsed(item._id, used);
            await Load();
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not mark a media file.");
            await Load();
            _callout = $"Could not update the file: {ex.Message}";
        }
    }

    /// <summary>
    /// Hands the <paramref name="targets"/>' media items to the storyboard, when one is an image.
    /// </summary>
    Task AddToStoryboard(IReadOnlyList<FileEntry> targets)
    {
        _callout = null;
        var items = ItemsFor(targets);
        // When at least one target is an image, every indexed target is passed on, including
        // non-images.
        if (!items.Any(item => item.Kind == FileKind.Image))
        {
            _callout = "Keyframes take images.";
            return Task.CompletedTask;
        }
        return OnAddToStoryboard.InvokeAsync(items);
    }

    /// <summary>Hands a single tile's image to its page, which places it in the requested slot.</summary>
    Task UseAs(IReadOnlyList<FileEntry> targets, MediaUseTarget target)
    {
        _callout = null;
        // Does nothing for several targets, for a file without an item, or for a non-image.
        if (targets.Count == 1 && ItemFor(targets[0]) is { } item && item.Kind == FileKind.Image)
            return OnUseAs.InvokeAsync((item, target));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the host to show a single tile's file, showing a callout when it cannot.
    /// </summary>
    async Task Reveal(IReadOnlyList<FileEntry> targets)
    {
        _callout = null;
        // Only a single target is revealed. Any other count returns without asking the host.
        if (targets.Count != 1)
            return;

        try
        {
            await OnReveal.InvokeAsync(targets[0].RelativePath);
        }
        catch (Exception ex)
        {
            // Failures from the host become callout text through RevealNotShownException.Describe.
            _callout = RevealNotShownException.Describe(ex);
        }
    }

    /// <summary>
    /// Asks the host to open <paramref name="folder"/>, from the empty hint.
    /// </summary>
    async Task RevealFolder(string folder)
    {
        _callout = null;
        try
        {
            await OnReveal.InvokeAsync(folder);
        }
        catch (Exception ex)
        {
            _callout = RevealNotShownException.Describe(ex);
        }
    }

    /// <summary>Opens the confirmation for every selected file.</summary>
    /// <remarks>Sorted, so the listed paths read in the grid's card order.</remarks>
    Task AskDeleteSelection() =>
        AskDelete(_selectedPaths.OrderBy(path => path, NaturalOrder.Instance).ToList());

    /// <summary>
    /// Opens the confirmation for deleting the media files at <paramref name="paths"/>.
    /// </summary>
    Task AskDelete(IReadOnlyList<string> paths)
    {
        _callout = null;
        // An empty list opens nothing.
        if (paths.Count == 0)
            return Task.CompletedTask;

        _pendingDelete = paths;
        _deleteError = null;
        // The uses line is computed when the confirmation opens, from the items loaded at that
        // time.
        _pendingUsesLine = UsesLineFor(paths);
        _isCancelFocusPending = true;
        return Task.CompletedTask;
    }

    /// <summary>Names what the files' items are used in; null when no <see cref="UsesOf"/> is set.</summary>
    string? UsesLineFor(IReadOnlyList<string> paths) =>
        UsesOf?.Invoke(paths.Select(path => _byPath.GetValueOrDefault(path))
            .OfType<MediaItem>()
            .Select(item => item._id).ToList());

    /// <summary>
    /// Cancels the pending deletion unless it is in flight.
    /// </summary>
    void CancelDelete()
    {
        // While a deletion is running the modal stays open, so it cannot vanish while its error
        // may still appear.
        if (!_isDeleting)
            _pendingDelete = null;
    }

    /// <summary>Deletes each pending file and refreshes the pool.</summary>
    async Task ConfirmDelete()
    {
        var pending = _pendingDelete;
        // Guards against a second confirm while the first is still running.
        if (pending is null || _isDeleting)
            return;

        _isDeleting = true;
        _deleteError = null;
        var deleted = new List<string>();
        try
        {
            // Files are deleted in order and the loop stops at the first failure. deleted holds
            // only the paths that succeeded.
            foreach (var path in pending)
            {
                await Files.Delete(path);
                deleted.Add(path);
            }
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not delete a media file.");
            _deleteError = $"Not every file could be deleted: {ex.Message}";
        }
        finally
        {
            // Cleared even after a failure, so the modal buttons are enabled again.
            _isDeleting = false;
        }

        // On success the confirmation closes. On failure it keeps what remains. For example, with
        // pending a, b, c where b fails, only a is deleted and the pending list becomes b, c.
        _pendingDelete = _deleteError is null ? null : pending.Except(deleted, StringComparer.OrdinalIgnoreCase).ToList();
        // Nothing was deleted, so there is nothing to refresh and the error stays in the open
        // modal.
        if (deleted.Count == 0)
            return;

        // The IDs are resolved before Refresh replaces the map, because the deleted items may no
        // longer be in the reloaded list.
        var deletedIDs = deleted.Select(path => _byPath.GetValueOrDefault(path))
            .OfType<MediaItem>()
            .Select(item => item._id)
            .ToHashSet();
        _unindexedSelection.ExceptWith(deleted);
        // The parent is told only when a deleted path was selected. The pool's own last set is
        // preferred as the starting point.
        if (deleted.Any(_selectedPaths.Contains))
            await RaiseSelection((_lastSelection ?? Selection).Where(id => !deletedIDs.Contains(id)).ToHashSet());

        // Reconciles and reloads both the list and the grid, so the deleted cards disappear.
        await Refresh();

        // The uses line is rebuilt for the files that remain pending.
        if (_pendingDelete is not null)
            _pendingUsesLine = UsesLineFor(_pendingDelete);
        // The focus moves only when the modal has closed.
        _isFocusAfterDeletePending = _pendingDelete is null;
    }

    /// <summary>Moves the keyboard focus after the confirmation opens or a deletion completes.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once after the confirmation opens, and only while it is still open.
        if (_isCancelFocusPending && _pendingDelete is not null)
        {
            _isCancelFocusPending = false;
            await ElementFocus.TryFocus(_cancelDeleteButton);
        }

        // The deleted cards are gone, so the focus moves to the first card, or to the empty hint
        // when none is left.
        if (_isFocusAfterDeletePending)
        {
            _isFocusAfterDeletePending = false;
            // The script receives this pool's root ID and two selectors, tiles first and then the
            // empty hint.
            await Script.Invoke("focusFirstIn", _poolID, new[] { ".b3files-tile", ".vp-media-empty" });
        }
    }

    /// <summary>
    /// Reconciles the folder against the list, then reloads the pool and the grid.
    /// </summary>
    async Task Refresh()
    {
        _isRefreshing = true;
        _callout = null;
        try
        {
            // Order matters: reconcile the list with the folder, reload the items, then reload the
            // grid's own listing. A failure at any step stops the rest and shows a callout.
            await Reconciler.Reconcile(OwnerKind, OwnerID, BinFolder);
            await Load();
            if (_bin is not null)
                await _bin.Reload();
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not refresh the media pool.");
            _callout = $"Could not refresh the folder: {ex.Message}";
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>Reconciles the folder against the list, then reloads.</summary>
    /// <remarks>
    /// Errors are logged and swallowed.
    /// </remarks>
    async Task ReconcileThenReload()
    {
        try
        {
            // A blank folder is not reconciled.
            if (string.IsNullOrWhiteSpace(BinFolder))
                return;

            await Reconciler.Reconcile(OwnerKind, OwnerID, BinFolder);
            // Reloads through the renderer's context, because this method also runs from change
            // events.
            await ReloadOnUIThread();
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not bring the media list in line with the folder.");
        }
    }

    /// <summary>
    /// Reconciles and reloads when a change is reported under the pool's folder.
    /// </summary>
    void OnFolderChanged(string relativeFolder)
    {
        // Ignores reports after disposal, with no folder set, or outside this pool's folder.
        if (_isDisposed || string.IsNullOrWhiteSpace(BinFolder)
                        || !RelativePath.IsUnder(relativeFolder, BinFolder))
            return;

        // Started without awaiting. ReconcileThenReload logs its own errors.
        ReconcileThenReload();
    }

    /// <summary>Reloads when the reconciler reports this pool's own owner.</summary>
    void OnIndexed(string ownerKind, Guid ownerID)
    {
        // Only reports for this pool's owner kind and ID cause a reload.
        if (_isDisposed || ownerKind != OwnerKind || ownerID != OwnerID)
            return;

        // Started without awaiting. Errors are logged inside ReloadOnUIThread.
        ReloadOnUIThread();
    }

    /// <summary>Reloads on the UI thread, logging anything that goes wrong.</summary>
    async Task ReloadOnUIThread()
    {
        if (_isDisposed)
            return;

        try
        {
            // Loads and renders in the renderer's context, since the callers may be event handlers
            // on other threads.
            await InvokeAsync(async () =>
            {
                await Load();
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException)
        {
            // The renderer is gone; there is nothing left to refresh.
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Refreshing the media pool failed.");
        }
    }

    public void Dispose()
    {
        // The flag is set before unsubscribing, so an event already in progress returns early in
        // its handler.
        _isDisposed = true;
        Reconciler.Indexed -= OnIndexed;
        Changes.Changed -= OnFolderChanged;
    }
}
