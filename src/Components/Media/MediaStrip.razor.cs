using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Media;

/// <summary>
///     Attaches reference media to a project, asset, or item, and shows what came with it.
///     <para>
///         One bin-backed inspector section. The owner's files live in a bin folder, and the
///         folder is what the section lists: a file copied in outside the app shows up too.
///     </para>
///     <para>
///         The attach picker is the shared <see cref="MediaPickerDialog" />; the picked files are
///         copied into this bin folder.
///     </para>
/// </summary>
public class MediaStrip : ComponentBase, IDisposable
{
	/// <summary>The Attach button's accessible reason, read into its aria-describedby.</summary>
	public const string CopiesReason =
		"Attach copies the file into this folder; the folder is what the media list shows.";

	[Inject]
	private IErrorLogger Logger { get; set; } = null!;

	[Inject]
	private IFileCommands FileCommands { get; set; } = null!;

	[Inject]
	private IMediaOverlayReconciler Reconciler { get; set; } = null!;

	[Inject]
	private IMediaItemQueries ItemQueries { get; set; } = null!;

	/// <summary>The owner's type, as the polymorphic link names it: Project, Asset, or Item.</summary>
	[Parameter]
	[EditorRequired]
	public string OwnerKind { get; set; } = "";

	/// <summary>The owner's generated id.</summary>
	[Parameter]
	[EditorRequired]
	public Guid OwnerID { get; set; }

	/// <summary>The bin folder that holds the owner's media.</summary>
	[Parameter]
	[EditorRequired]
	public string BinFolder { get; set; } = "";

	/// <summary>The caption over the strip.</summary>
	[Parameter]
	public string Label { get; set; } = "Attached media";

	/// <summary>
	///     Asks the host to reveal a media item's folder. When it is not bound the tile's
	///     <c>Reveal Folder</c> action is hidden.
	/// </summary>
	[Parameter]
	public EventCallback<string> OnReveal { get; set; }

	private FileBin? _bin;
	/// <summary>
	/// Case-insensitive so a tile's path finds its media row whatever case either side uses.
	/// </summary>
	private Dictionary<string, MediaItem> _byPath = new(StringComparer.OrdinalIgnoreCase);
	private ElementReference _attachButton;

	// OnParametersSetAsync runs on every parent re-render, and a parent re-renders when the user
	// picks a file. Reloading the bin on those would flicker the grid and track an Attach dialog's
	// own focus moves, so the work runs once per owner and folder rather than once per render.
	private string _loadedFor = "";
	private bool _isPickerOpen;
	private bool _isCopying;
	private bool _focusAttach;
	private bool _isDisposed;
	private string? _attachError;
	private string? _revealNotice;

	/// <summary>
	///     The overlay drawn on each tile: a Used badge when the item is used, and its caption.
	///     A file without a media row gets an empty overlay.
	/// </summary>
	private RenderFragment<FileEntry> Overlay => entry => OverlayFor(_byPath.GetValueOrDefault(entry.RelativePath));

	/// <summary>The one fixed command a tile offers: reveal the item's folder.</summary>
	private IReadOnlyList<FileTileAction> TileActions
	{
		// Shown only when the host binds OnReveal, and it acts only on a single selected tile.
		// With several tiles selected it does nothing.
		get => OnReveal.HasDelegate
			? [new FileTileAction("Reveal Folder", context => context.Targets.Count == 1
				? Reveal(context.Targets[0].RelativePath)
				: Task.CompletedTask)]
			: Array.Empty<FileTileAction>();
	}

	/// <inheritdoc />
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vp-media-strip");
		builder.OpenComponent<FileBin>(2);
		builder.AddComponentParameter(3, "Folder", BinFolder);
		builder.AddComponentParameter(4, "ShowTree", false);
		builder.AddComponentParameter(5, "ShowKindFilter", false);
		builder.AddComponentParameter(6, "Label", Label);
		builder.AddComponentParameter(7, "TileBadge", Overlay);
		builder.AddComponentParameter(8, "TileActions", TileActions);
		builder.AddComponentParameter(9, "EmptyText",
			"No media yet. Attach a file, or drop images or clips into this folder, and they appear here.");
		// Kept so the grid can be reloaded once a copy finishes.
		builder.AddComponentReferenceCapture(10, value => _bin = (FileBin)value);
		builder.CloseComponent();
		builder.AddMarkupContent(11, "\n    ");

		builder.OpenElement(12, "div");
		builder.AddAttribute(13, "class", "vp-media-strip-actions");

		builder.OpenElement(14, "button");
		builder.AddAttribute(15, "type", "button");
		builder.AddAttribute(16, "id", "vp-media-attach");
		builder.AddAttribute(17, "class", "vp-btn vp-btn-tiny");
		builder.AddAttribute(18, "disabled", _isCopying);
		builder.AddAttribute(19, "aria-describedby", "vp-media-attach-reason");
		builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicker));
		builder.AddElementReferenceCapture(21, value => _attachButton = value);
		builder.AddContent(22, _isCopying ? "Copying…" : "Attach media…");
		builder.CloseElement();
		builder.AddMarkupContent(23, "\n        ");

		builder.OpenElement(24, "p");
		builder.AddAttribute(25, "id", "vp-media-attach-reason");
		builder.AddAttribute(26, "class", "vp-hint");
		builder.AddContent(27, CopiesReason);
		builder.CloseElement();
		builder.AddMarkupContent(28, "\n        ");

		builder.OpenComponent<RevealNotice>(29);
		builder.AddComponentParameter(30, "ID", "vp-media-reveal-notice");
		builder.AddComponentParameter(31, "Message", _revealNotice);
		builder.CloseComponent();
		builder.AddMarkupContent(32, "\n        ");

		builder.OpenElement(33, "span");
		builder.AddAttribute(34, "id", "vp-media-attach-status");
		builder.AddAttribute(35, "class",
			"vp-save-status vp-media-strip-status" + (_attachError is null ? "" : " vp-save-status-error"));
		builder.AddAttribute(36, "role", "status");
		builder.AddAttribute(37, "aria-live", "polite");
		if (_isCopying)
		{
			builder.AddContent(38, "Copying…");
		}
		else if (_attachError is not null)
		{
			builder.AddMarkupContent(39, "<span class=\"vp-save-status-glyph\" aria-hidden=\"true\">!</span>");
			builder.AddContent(40, _attachError);
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		if (_isPickerOpen)
		{
			builder.OpenComponent<MediaPickerDialog>(41);
			builder.AddComponentParameter(42, "StartFolder", "");
			builder.AddComponentParameter(43, "AllowMultiple", true);
			builder.AddComponentParameter(44, "Title", "Attach media");
			builder.AddComponentParameter(45, "ConfirmVerb", "Copy in");
			builder.AddComponentParameter(46, "OnPicked",
				EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, Picked));
			builder.AddComponentParameter(47, "OnCancel", EventCallback.Factory.Create(this, ClosePicker));
			builder.CloseComponent();
		}
	}

	private async Task Reveal(string relativePath)
	{
		// Cleared first so a notice from an earlier reveal does not outlive a successful one.
		_revealNotice = null;
		try
		{
			await OnReveal.InvokeAsync(relativePath);
		}
		catch (Exception exception)
		{
			_revealNotice = RevealNotShownException.Describe(exception);
		}

		// Redraws so the notice shows whether it was set or cleared.
		StateHasChanged();
	}

	/// <summary>The overlay for one tile: no badge or caption when the item has none.</summary>
	private static RenderFragment OverlayFor(MediaItem? item) => builder =>
	{
		builder.OpenElement(48, "span");
		builder.AddAttribute(49, "class", "vp-media-overlay");
		// A file with no media row gets neither badge nor caption, only the empty span.
		if (item?.IsUsed == true)
		{
			builder.AddMarkupContent(50, "<span class=\"vp-media-used-badge\">&#10003; Used</span>");
		}

		if (!string.IsNullOrWhiteSpace(item?.Caption))
		{
			builder.OpenElement(51, "span");
			builder.AddAttribute(52, "class", "vp-media-caption");
			// A caption that is not blank means item is not null here.
			builder.AddAttribute(53, "title", item!.Caption);
			builder.AddContent(54, item.Caption);
			builder.CloseElement();
		}

		builder.CloseElement();
	};

	/// <inheritdoc />
	protected override void OnInitialized()
	{
		// Any owner's media may be indexed; only the strip of that owner reloads.
		Reconciler.Indexed += OnIndexed;
	}

	/// <summary>Reloads when the owner or its folder changes, and empties the attach status an Edit's reset would otherwise leave behind.</summary>
	protected override async Task OnParametersSetAsync()
	{
		var key = $"{OwnerKind}|{OwnerID}|{BinFolder}";
		if (_loadedFor == key)
		{
			return;
		}

		_loadedFor = key;
		_attachError = null;
		await Load();
	}

	/// <summary>Reads the media queries for the shown folder, if there is one.</summary>
	private async Task Load()
	{
		if (string.IsNullOrWhiteSpace(BinFolder))
		{
			return;
		}

		try
		{
			var items = await ItemQueries.UnderFolder(BinFolder);
			// Paths that differ only by letter case fall into one group and the first row wins; a
			// plain ToDictionary would throw on such duplicate keys.
			_byPath = items
				.GroupBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
		}
		catch (Exception exception)
		{
			// A failed load is only logged. The map keeps its previous rows and the tiles keep
			// their last overlays.
			Logger.AddToErrorLog(exception, "Could not load the media list of a bin.");
		}
	}

	private void OpenPicker()
	{
		// Clicks are ignored while a copy is running.
		if (_isCopying)
		{
			return;
		}

		_attachError = null;
		_isPickerOpen = true;
	}

	/// <summary>Closes the picker; the strip knows no dirty state, so there is never a discard prompt.</summary>
	private void ClosePicker()
	{
		_isPickerOpen = false;
		_focusAttach = true;
	}

	private async Task Picked(IReadOnlyList<FileEntry> files)
	{
		// Closes first, so the picker goes away and focus returns to Attach even when nothing gets
		// copied.
		ClosePicker();

		// A picked file that already lives inside the folder would be copied onto itself, so it is skipped.
		var incoming = files.Where(file => !RelativePath.IsUnder(file.RelativePath, BinFolder)).ToList();
		if (incoming.Count == 0)
		{
			// An empty pick closes quietly. The message appears only when every picked file was
			// already in this folder.
			if (files.Count > 0)
			{
				_attachError = "That file is already in this folder.";
			}

			return;
		}

		// Disables the button and makes OpenPicker ignore clicks until the batch ends.
		_isCopying = true;
		try
		{
			// Copies run one at a time. A failure stops the remaining copies and skips Reconcile,
			// and files copied before it stay in the folder.
			foreach (var file in incoming)
			{
				await FileCommands.CopyInto(file.RelativePath, BinFolder);
			}

			// Reconcile runs once for the whole batch, after every copy has landed.
			await Reconciler.Reconcile(OwnerKind, OwnerID, BinFolder);
		}
		catch (Exception exception)
		{
			Logger.AddToErrorLog(exception, "Could not copy a file into a bin.");
			_attachError = "Could not copy the file: " + exception.Message;
		}
		finally
		{
			// Cleared in finally so the Attach button comes back even after a failed copy.
			_isCopying = false;
		}

		// Runs after a failure too, so files copied before the error still show in the list and
		// the grid.
		await Load();
		// The reference is only captured once the bin has rendered, so it can still be null here.
		if (_bin is not null)
		{
			await _bin.Reload();
		}
	}

	/// <inheritdoc />
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!_focusAttach)
		{
			return;
		}

		// The flag is cleared before awaiting, so a render during the focus call does not focus
		// again.
		_focusAttach = false;
		await ElementFocus.TryFocus(_attachButton);
	}

	private void OnIndexed(string ownerKind, Guid ownerID)
	{
		// The event can fire after Dispose has begun, so a disposed strip does nothing.
		if (_isDisposed || ownerKind != OwnerKind || ownerID != OwnerID)
		{
			return;
		}

		// Fire and forget: ReloadOnUIThread catches its own errors, and InvokeAsync moves the
		// reload onto the renderer's context.
		_ = ReloadOnUIThread();
	}

	private async Task ReloadOnUIThread()
	{
		try
		{
			await InvokeAsync(async () =>
			{
				await Load();
				StateHasChanged();
			});
		}
		catch (ObjectDisposedException)
		{
		}
		catch (Exception exception)
		{
			Logger.AddToErrorLog(exception, "Refreshing a bin's media failed.");
		}
	}

	/// <inheritdoc />
	public void Dispose()
	{
		_isDisposed = true;
		// Unhooks so the reconciler stops calling into a disposed strip.
		Reconciler.Indexed -= OnIndexed;
	}
}
