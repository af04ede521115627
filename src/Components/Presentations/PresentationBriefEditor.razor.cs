/*
 * Edits the brief of the presentation held by the bound save loop, writing each field straight
 * into Loop.Presentation. The date, status and folder changes save at once with CommitNow, while
 * the running length only marks the loop edited and is saved by Flush on blur or on dispose. For
 * the length and folder inputs, the component tracks both the typed text and the text last filled
 * in from the saved value, so a reload replaces only a field that holds no unsaved typing. The
 * component follows the loop's StateChanged and Reloaded events, and OnParametersSet refills the
 * fields only when the presentation id changes.
 */
using System.Globalization;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Common;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

/// <summary>
/// Edits one presentation's brief: who it is for, what it should do, who watches it, when it is due, how long
/// it runs, the question it opens with, its status, and the folder that holds its media.
/// </summary>
public partial class PresentationBriefEditor : ComponentBase, IAsyncDisposable
{
    public const string TargetUnreadable = "Type a length such as 2:40 or 160. The saved length is kept.";

    private string _revealNotice;
    private PresentationSaveLoop _subscribed;
    /// <summary>
    /// Id of the presentation the fields were last filled from, so re-rendering the same
    /// presentation keeps what is being typed.
    /// </summary>
    private Guid _boundID;
    private bool _isTargetUnreadable;
    /// <summary>
    /// Typed text and the text last filled in from the saved value; when both are equal, the field
    /// holds no unsaved typing.
    /// </summary>
    private string _targetText = "";
    private string _shownTargetText = "";
    private string _folderText = "";
    private string _shownFolderText = "";
    private bool _isFolderUnreadable;
    private bool _didPickerFail;
    /// <summary>
    /// Asks the next render to scroll the folder input to its end; OnAfterRenderAsync clears it.
    /// </summary>
    private bool _isFolderEndDue;

    [Parameter, EditorRequired]
    public PresentationSaveLoop Loop { get; set; }

    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    [Inject]
    private VideoProducerScript Script { get; set; }

    [Inject]
    private IServiceProvider Provider { get; set; }

    [Inject]
    private IErrorLogger Logger { get; set; }

    private Presentation Presentation => Loop.Presentation;

    /// <summary>
    /// Null when no chooser is registered or it reports itself unavailable; ChooseFolder then does
    /// nothing.
    /// </summary>
    private IFolderChooser Chooser => Provider.GetService(typeof(IFolderChooser)) is IFolderChooser service && service.IsAvailable
        ? service
        : null;

    private bool IsHosted => ProjectFolders.IsHosted(Provider);

    /// <summary>The folder line under the field: note, unreadable, picker refused, missing, or present.</summary>
    private (bool IsProblem, string Text) FolderCheck
    {
        get
        {
            // Checked in order, so a failed picker outranks an unreadable path, and both rest on
            // typed text while the later checks look at the saved folder.
            if (_didPickerFail)
                return (true, "The folder picker did not open. Type the path instead.");
            if (_isFolderUnreadable)
                return (true, (IsHosted
                    ? "The media folder needs a full path that starts with a drive letter, such as D:\\Videos\\Acme Plumbing."
                    : "Enter a full path that starts with a drive letter, such as D:\\Videos\\Acme Plumbing.")
                    + " The saved folder is kept.");

            var root = Presentation.ContentRootPath;
            if (string.IsNullOrWhiteSpace(root))
                return (false, IsHosted
                    ? "No media folder chosen yet. Choose one to see this presentation's media."
                    : "No folder chosen yet. Choose one to see this presentation's media.");
            if (!PresentationFolders.Exists(root))
                return (true, "Folder not found. Is Dropbox running?");

            return (false, IsHosted
                ? "The video, sound and image files: recordings, clips, music, the edit and the exports. Keep this folder in Dropbox."
                : "Everything for this presentation lives here: narration, storyboard sheets, screen recordings, "
                  + "generated clips, camera takes, music, the edit and the exports.");
        }
    }

    private string DueText => Presentation.DueDate is { } due ? due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    private string TargetDescribedBy => _isTargetUnreadable ? "vp-brief-target-error" : "vp-brief-target-hint";

    private static string TargetText(double? seconds) =>
        seconds is { } value ? RunningTime.Format(value) : "";

    protected override void OnParametersSet()
    {
        // Resubscribes only when the loop instance changes, dropping the old handlers first so
        // events are never handled twice.
        if (!ReferenceEquals(_subscribed, Loop))
        {
            Unsubscribe();
            _subscribed = Loop;
            Loop.StateChanged += OnSaveStateChanged;
            Loop.Reloaded += OnReloaded;
        }

        // Same presentation: keep typed text and error flags as they are.
        if (Presentation._id == _boundID)
            return;
        _boundID = Presentation._id;
        ShowSavedTarget();
        _isTargetUnreadable = false;
        ShowSavedFolder();
        _isFolderUnreadable = false;
        _didPickerFail = false;
    }

    /// <summary>Scroll a just-confirmed folder's input to its end, once it has rendered.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_isFolderEndDue)
            return;

        // Cleared before the await so each request scrolls once.
        _isFolderEndDue = false;
        await Script.Invoke("scrollInputToEnd", "vp-brief-folder");
    }

    private void FolderTyped(ChangeEventArgs e)
    {
        _folderText = e.Value?.ToString() ?? "";
        _didPickerFail = false;
    }

    private Task FolderChanged(ChangeEventArgs e) => CommitFolder(e.Value?.ToString() ?? "");

    private async Task CommitFolder(string text)
    {
        _folderText = text;
        var trimmed = text.Trim();
        // Empty text is readable and clears the folder; text such as "Videos\x" that is not a full
        // path sets the error, and nothing is saved.
        _isFolderUnreadable = trimmed.Length > 0 && !PresentationFolders.IsFullPath(trimmed);
        if (_isFolderUnreadable)
            return;

        // Only a folder that is now valid puts the end in view, so char-level typing never slides the input.
        _isFolderEndDue = true;
        // Typed and shown text now match, so a later reload may replace this field.
        _shownFolderText = text;
        var next = trimmed.Length == 0 ? null : trimmed;
        // Nothing to save when the trimmed path equals the saved folder.
        if (next == Presentation.ContentRootPath)
            return;

        Presentation.ContentRootPath = next;
        await Loop.CommitNow();
    }

    private async Task ChooseFolder()
    {
        var chooser = Chooser;
        if (chooser is null)
            return;

        _didPickerFail = false;
        try
        {
            // Starts the picker at the saved folder, or with null when none is set; a null result
            // leaves the folder unchanged.
            var picked = await chooser.PickFolder(
                string.IsNullOrWhiteSpace(Presentation.ContentRootPath) ? null : Presentation.ContentRootPath);
            if (picked is not null)
                await CommitFolder(picked);
        }
        catch (Exception exception)
        {
            // The failure is logged and turned into the message under the field instead of
            // propagating.
            Logger.AddToErrorLog(exception, "The folder picker did not open for a presentation's folder.");
            _didPickerFail = true;
        }
    }

    private async Task Reveal()
    {
        _revealNotice = null;
        try
        {
            // The host receives the presentation's bin folder; any exception becomes a notice
            // shown to the user.
            await OnReveal.InvokeAsync(PresentationBins.Folder(Presentation.FolderName));
        }
        catch (Exception exception)
        {
            _revealNotice = RevealNotShownException.Describe(exception);
        }
    }

    /// <summary>
    /// Marshals the re-render onto the component's dispatcher, since the loop raises this event
    /// itself.
    /// </summary>
    private void OnSaveStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>Loading the saved brief puts it back in the fields, unless a changed field is still being typed.</summary>
    private void OnReloaded(IReadOnlyList<string> taken)
    {
        // Taken names the properties the reload replaced; a field whose typed text differs from
        // its shown text keeps the typing.
        if (taken.Contains("TargetSeconds") && _targetText == _shownTargetText)
            ShowSavedTarget();

        if (taken.Contains("ContentRootPath") && _folderText == _shownFolderText)
            ShowSavedFolder();
    }

    private void ShowSavedTarget() =>
        _targetText = _shownTargetText = TargetText(Presentation.TargetSeconds);

    private void ShowSavedFolder()
    {
        // A missing folder shows as empty text, and the end is scrolled into view once rendered.
        _folderText = _shownFolderText = Presentation.ContentRootPath ?? "";
        _isFolderEndDue = true;
    }

    private void Unsubscribe()
    {
        if (_subscribed is null) return;
        _subscribed.StateChanged -= OnSaveStateChanged;
        _subscribed.Reloaded -= OnReloaded;
    }

    private void TargetTyped(ChangeEventArgs e)
    {
        _targetText = e.Value?.ToString() ?? "";
        double? seconds = null;
        // Blank text clears the length to null.
        if (_targetText.Trim().Length > 0)
        {
            // Unparseable text leaves the model and the error flag as they are; the error is shown
            // only on blur.
            if (!RunningTime.TryParse(_targetText, out var parsed))
                return;
            seconds = parsed;
        }

        _isTargetUnreadable = false;
        // Only a changed value marks the loop edited, which defers the save until Flush.
        if (seconds == Presentation.TargetSeconds) return;
        Presentation.TargetSeconds = seconds;
        Edited();
    }

    /// <summary>An unreadable length is kept as it was and said in a message, not thrown away silently.</summary>
    private async Task TargetBlurred()
    {
        // Blank or parseable text counts as readable.
        var readable = _targetText.Trim().Length == 0 || RunningTime.TryParse(_targetText, out _);
        _isTargetUnreadable = !readable;
        // A readable entry is replaced by the saved value in RunningTime's format, while
        // unreadable text stays in the field beside the message.
        if (readable) ShowSavedTarget();
        await Blur();
    }

    private async Task DueChanged(ChangeEventArgs e)
    {
        var text = e.Value?.ToString() ?? "";
        // Text that does not parse as yyyy-MM-dd, including empty, becomes null and clears the due
        // date.
        DateOnly? due = DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
        if (due == Presentation.DueDate)
            return;
        Presentation.DueDate = due;
        await Loop.CommitNow();
    }

    private void Edited() => Loop.Edited();

    private Task Blur() => Loop.Flush();

    private async Task StatusChanged(ChangeEventArgs e)
    {
        // An unknown status name, or the current status, saves nothing.
        if (!Enum.TryParse<PresentationStatus>(e.Value?.ToString(), out var status) || status == Presentation.Status)
            return;

        Presentation.Status = status;
        await Loop.CommitNow();
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribes first so no event reaches the component after disposal.
        Unsubscribe();
        try
        {
            // Saves any length still waiting from Edited; a failure is logged, not thrown from
            // dispose.
            await Loop.Flush();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not save a presentation's brief while leaving it.");
        }
    }
}
