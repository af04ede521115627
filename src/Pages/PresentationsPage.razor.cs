/*
 * Lists the presentations and, when folder commands are registered, the project folders this
 * computer recorded. It shows them as a grid of cards, with an error state, a loading hint or an
 * empty state in their place when there is nothing to list. Load is the one refresh path: first
 * render, Try again, outside changes reported by the follower, timer rechecks, opening a folder
 * that did not load, and removing a card all go through it. Three flags decide which of the
 * new-presentation, open-folder and remove dialogs render, and busy flags disable buttons while
 * work runs. A timer runs only while some recorded folder is not loaded, and it is disposed with
 * the follower when the page goes away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Presentations;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Pages;

/// One page that lists a producer's presentations, starts another, and opens
/// a project folder that's already on disk.
[Route("/presentations")]
[SuppressMessage("Design", "CA1515:Consider making public types internal",
    Justification = "Blazor route pages have to be public.")]
public class PresentationsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework assigns injected properties before initialization, so the null! defaults only
    /// quiet the nullable check.
    /// </summary>
    [Inject] private IPresentationQueries Queries { get; set; } = null!;
    [Inject] private IPresentationCommands PresentationCommands { get; set; } = null!;
    [Inject] private IStoryboardQueries StoryboardQueries { get; set; } = null!;
    [Inject] private IStoryboardCommands StoryboardCommands { get; set; } = null!;
    [Inject] private IFileCommands FileCommands { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Optional services are resolved through GetService, which returns null for an unregistered
    /// type. That is how folder commands, folder queries and the picker can each be absent.
    /// </summary>
    [Inject] private IServiceProvider Provider { get; set; } = null!;
    [Inject] private VideoProducerScript Script { get; set; } = null!;
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private IErrorLogger Logger { get; set; } = null!;

    /// <summary>
    /// Null means the first load has not finished. Load never sets it back to null, so a reload
    /// keeps showing the old list until the new one arrives.
    /// </summary>
    private IReadOnlyList<Presentation>? _presentations;
    /// <summary>
    /// This stays empty when _folders is null, because LoadFolders returns before reading any
    /// states.
    /// </summary>
    private IReadOnlyList<ProjectFolderState> _states = [];
    /// <summary>
    /// Holds only the exception's message for the critical empty state. Each Load clears it before
    /// trying again.
    /// </summary>
    private string? _loadError;
    private bool _isNewOpen;
    private bool _isCreating;
    private string? _createError;
    /// <summary>
    /// Resolved once in OnInitializedAsync. While it is null, the copy-worksheet and open-folder
    /// buttons are not rendered and folder loading is skipped.
    /// </summary>
    private IProjectFolderCommands? _folders;

    // "Open project folder…": the picker's result goes through the same open
    // path the dialog's path box uses, so a piece that isn't a project folder
    // reports why.
    private bool _isOpenDialogOpen;
    /// <summary>
    /// Disables both open buttons and marks the open dialog busy while an Open call runs.
    /// </summary>
    private bool _isOpening;
    /// <summary>
    /// Shown in the polite live region. OpenNew, OpenProjectFolder, OpenFolder and AskRemove each
    /// clear it before starting.
    /// </summary>
    private string? _folderMessage;

    // The project folder the remove prompt asks about: its path, its name,
    // and the button that opened the prompt.
    private (string Path, string Name, string OpenerID)? _removing;

    // A presentation can be added or removed elsewhere while this page is
    // open; the follower watches for those changes and reloads the list.
    private PresentationChangeFollower? _follower;

    // A project folder whose drive was off reads as not there; the list looks
    // again while one of these stays on that reading.
    private ITimer? _recheck;

    // The presentation a foreign change put in the list, once the list
    // renders again and can be scrolled to. Scrolling waits for that render.
    private Guid? _scrollToID;

    /// <summary>
    /// Sequence numbers are fixed per source position and must not change for a given spot, or
    /// diffing mismatches frames. Each nested RenderFragment starts again at 0 because it has its
    /// own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-scope vp-page vp-presentations-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-page-head");
        builder.AddMarkupContent(4, "<h1 class=\"vp-page-title\">Presentations</h1>\n        ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "vp-page-head-actions");
        // Copying the worksheet and opening a folder both need folder support, so both buttons
        // hide without it.
        if (_folders is not null)
        {
            builder.OpenComponent<CopyButton>(7);
            builder.AddComponentParameter(8, "Text", (Func<string>)(() => VideoPlannerWorksheet.Template));
            builder.AddComponentParameter(9, "Label", "Copy blank worksheet");
            builder.AddComponentParameter(10, "AccessibleName",
                "Copy a blank Video Planner worksheet for a brainstorming chat to fill in");
            builder.AddComponentParameter(11, "Style", CopyButtonStyle.Ghost);
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\n                ");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "id", "vp-open-project-folder");
            builder.AddAttribute(16, "class", "vp-btn");
            // While an open runs the button is disabled, so a second click cannot start another
            // Open.
            builder.AddAttribute(17, "disabled", _isOpening);
            builder.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenProjectFolder));
            builder.AddContent(19, "Open project folder…");
            builder.CloseElement();
        }
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "id", "vp-new-presentation");
        builder.AddAttribute(23, "class", "vp-btn vp-btn-primary");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
        builder.AddContent(25, "New presentation");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        // The region renders even when empty, so assistive technology already watches it when a
        // message appears inside.
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "vp-form-error-region");
        builder.AddAttribute(29, "role", "status");
        builder.AddAttribute(30, "aria-live", "polite");
        if (_folderMessage is not null)
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "id", "vp-project-folder-message");
            builder.AddAttribute(33, "class", "vp-form-error");
            builder.AddContent(34, _folderMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The error is checked before the null list. A failed first load leaves _presentations
        // null, so without this order it would show the loading hint forever.
        if (_loadError is not null)
        {
            builder.OpenComponent<EmptyState>(35);
            builder.AddComponentParameter(36, "Title", "The presentations could not be loaded");
            builder.AddComponentParameter(37, "Tone", EmptyStateTone.Critical);
            builder.AddAttribute(38, "ChildContent",
                (RenderFragment)(content => content.AddContent(0, _loadError)));
            builder.AddAttribute(39, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(0, "button");
                actions.AddAttribute(1, "type", "button");
                actions.AddAttribute(2, "class", "vp-btn");
                // Try again calls Load directly, and the EventCallback re-renders once Load
                // finishes.
                actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
                actions.AddContent(4, "Try again");
                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (_presentations is null)
        {
            builder.AddMarkupContent(40, "<p class=\"vp-hint\">Loading presentations&hellip;</p>");
        }
        else if (IsEmpty)
        {
            builder.OpenComponent<EmptyState>(41);
            builder.AddComponentParameter(42, "Title", "No presentations yet");
            builder.AddAttribute(43, "ChildContent",
                (RenderFragment)(content => content.AddContent(0, EmptyStateText)));
            builder.AddAttribute(44, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(0, "button");
                actions.AddAttribute(1, "type", "button");
                actions.AddAttribute(2, "class", "vp-btn vp-btn-primary");
                actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
                actions.AddContent(4, "New presentation");
                actions.CloseElement();
                if (_folders is not null)
                {
                    actions.OpenElement(5, "button");
                    actions.AddAttribute(6, "type", "button");
                    actions.AddAttribute(7, "id", "vp-empty-open-project-folder");
                    actions.AddAttribute(8, "class", "vp-btn");
                    actions.AddAttribute(9, "disabled", _isOpening);
                    actions.AddAttribute(10, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, OpenProjectFolder));
                    actions.AddContent(11, "Open project folder…");
                    actions.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(45, "ul");
            builder.AddAttribute(46, "class", "vp-presentation-grid");
            builder.AddAttribute(47, "aria-label", "Presentations");
            foreach (var presentation in _presentations)
            {
                // Only a presentation whose id matches a recorded folder state gets a remove
                // button. A null state means nothing on this computer points at it.
                var state = StateOf(presentation);
                builder.OpenElement(48, "li");
                builder.AddAttribute(49, "id", ItemID(presentation._id));
                builder.AddAttribute(50, "class", "vp-presentation-grid-item");
                // Keying by id keeps each card's component with its presentation when a reload
                // reorders or inserts items.
                builder.SetKey(presentation._id);
                builder.OpenComponent<PresentationCard>(51);
                builder.AddComponentParameter(52, "Presentation", presentation);
                builder.CloseComponent();
                if (state is not null)
                {
                    // The N format gives the id as 32 hex digits with no hyphens. The prompt gets
                    // this id to return focus to on cancel.
                    var removeID = $"vp-remove-{presentation._id:N}";
                    builder.OpenElement(53, "button");
                    builder.AddAttribute(54, "type", "button");
                    builder.AddAttribute(55, "id", removeID);
                    builder.AddAttribute(56, "class", "vp-link-button vp-presentation-remove");
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => AskRemove(state.Path, ProjectFolders.NameOf(presentation), removeID)));
                    builder.AddContent(58, "Remove from this computer");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // A folder that did not load has no presentation to show, so it gets a
            // ProjectFolderCard. Ids come from its position in NotLoaded: the third such folder
            // gets vp-project-folder-2 and vp-project-folder-2-remove.
            foreach (var (state, index) in NotLoaded.Select((state, index) => (state, index)))
            {
                var id = $"vp-project-folder-{index}";
                var removeFolderID = $"{id}-remove";
                builder.OpenElement(59, "li");
                builder.AddAttribute(60, "class", "vp-presentation-grid-item");
                // Keyed by path rather than by the index-based id, because positions shift when a
                // folder loads or is removed.
                builder.SetKey(state.Path);
                builder.OpenComponent<ProjectFolderCard>(61);
                builder.AddComponentParameter(62, "State", state);
                builder.AddComponentParameter(63, "CardID", id);
                // Try again on a card runs the same recheck as a timer tick.
                builder.AddComponentParameter(64, "OnTryAgain",
                    EventCallback.Factory.Create(this, RecheckFolders));
                builder.CloseComponent();
                builder.AddMarkupContent(65, "\n                    ");
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "type", "button");
                builder.AddAttribute(68, "id", removeFolderID);
                builder.AddAttribute(69, "class", "vp-link-button vp-presentation-remove");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => AskRemove(state.Path, ProjectFolders.NameOf(state), removeFolderID)));
                builder.AddContent(71, "Remove from this computer");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_isNewOpen)
        {
            builder.OpenComponent<NewPresentationDialog>(72);
            builder.AddComponentParameter(73, "OnCreate",
                EventCallback.Factory.Create<NewPresentationRequest>(this, Create));
            builder.AddComponentParameter(74, "OnCancel", EventCallback.Factory.Create(this, CloseNew));
            builder.AddComponentParameter(75, "IsBusy", _isCreating);
            builder.AddComponentParameter(76, "ErrorText", _createError);
            // While the list is still loading, an empty array stands in for it.
            builder.AddComponentParameter(77, "SuggestedParent",
                PresentationFolders.RecentParent(_presentations ?? Array.Empty<Presentation>()));
            builder.AddComponentParameter(78, "RecentProjectFolder", RecentProjectFolder);
            builder.CloseComponent();
        }

        if (_isOpenDialogOpen)
        {
            builder.OpenComponent<OpenProjectFolderDialog>(79);
            // A typed path goes to OpenFolder, the same path a picked folder takes, so the status
            // messages match.
            builder.AddComponentParameter(80, "OnOpen", EventCallback.Factory.Create<string>(this, OpenFolder));
            builder.AddComponentParameter(81, "OnCancel",
                EventCallback.Factory.Create(this, () => { _isOpenDialogOpen = false; }));
            builder.AddComponentParameter(82, "IsBusy", _isOpening);
            builder.CloseComponent();
        }

        // A pending removal renders the confirm prompt. Cancel only clears _removing and returns
        // focus to the button that opened it.
        if (_removing is { } removing)
        {
            builder.OpenComponent<ConfirmDialog>(83);
            builder.AddComponentParameter(84, "Title", ProjectFolders.RemoveTitle(removing.Name));
            builder.AddComponentParameter(85, "ConfirmLabel", "Remove from list");
            // Not destructive: the folder stays on disk, and only this computer's record of it
            // goes.
            builder.AddComponentParameter(86, "IsDestructive", false);
            builder.AddComponentParameter(87, "OnConfirm", EventCallback.Factory.Create(this, Remove));
            builder.AddComponentParameter(88, "OnCancel",
                EventCallback.Factory.Create(this, () => { _removing = null; }));
            builder.AddComponentParameter(89, "ReturnFocusID", removing.OpenerID);
            // After confirming, focus goes to the new-presentation button, because the reload that
            // follows can take the opener's card out of the list.
            builder.AddComponentParameter(90, "ConfirmedFocusID", "vp-new-presentation");
            builder.AddAttribute(91, "Message",
                (RenderFragment)(message => message.AddContent(0, ProjectFolders.RemoveBody(removing.Path))));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Folder commands are resolved before the follower starts and before the first Load, so
    /// LoadFolders already knows whether to read folder states.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _folders = Provider.GetService(typeof(IProjectFolderCommands))
            as IProjectFolderCommands;
        // InvokeAsync is handed to the follower to run its work on this component's dispatcher.
        // Both change callbacks ignore their argument and reload the whole list.
        _follower = new PresentationChangeFollower(
            Provider,
            work => InvokeAsync(work),
            _ => ReloadAfterOutsideChange(),
            _ => ReloadAfterOutsideChange(),
            Logger);

        // While Load is still pending, Blazor renders once, and that render shows the loading
        // hint.
        await Load();
    }

    /// <summary>
    /// Scrolling has to wait until the item exists in the page, so it runs after the render that
    /// added it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_scrollToID is not { } added)
        {
            return;
        }
        // Cleared before the await, so a render that happens during the scroll does not scroll
        // again.
        _scrollToID = null;
        await Script.Invoke("scrollIntoViewByID", ItemID(added));
    }

    /// <summary>
    /// Presentations are read first, then folders. A failure in either step sets the error, even
    /// when the presentations themselves were read. Load does not call StateHasChanged; callers
    /// outside event callbacks call it themselves.
    /// </summary>
    private async Task Load()
    {
        _loadError = null;
        try
        {
            _presentations = await Queries.All();
            await LoadFolders();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not load the presentations.");
            // The full exception goes to the error log, and only its message is shown on the page.
            _loadError = exception.Message;
        }
    }

    /// The project folder cards this computer recorded earlier, with what each
    /// one holds now; a drive that wasn't there gets looked at again every few
    /// seconds until it reads. With no folder commands there is nowhere to ask;
    /// with no folder queries the list is empty.
    private async Task LoadFolders()
    {
        if (_folders is null)
        {
            return;
        }
        // Folder queries are optional and resolved again on every load. Without them the states
        // are empty, so every card counts as loaded.
        var queries = Provider.GetService(typeof(IProjectFolderQueries))
            as IProjectFolderQueries;
        _states = queries is null
            ? Array.Empty<ProjectFolderState>()
            : await queries.All();
        // Called after every state refresh, so the timer starts or stops in step with the cards.
        WatchNotLoaded();
    }

    /// <summary>
    /// The timer exists only while some recorded folder is not loaded. ??= keeps the running timer
    /// across reloads instead of replacing it, so a reload does not push the next tick back. The
    /// first tick comes one FolderRecheckInterval after creation, then one every interval. Ticks
    /// arrive off the render dispatcher, so they go through InvokeAsync.
    /// </summary>
    private void WatchNotLoaded()
    {
        if (!NotLoaded.Any())
        {
            _recheck?.Dispose();
            _recheck = null;
            return;
        }
        _recheck ??= Time.CreateTimer(
            _ => InvokeAsync(RecheckFolders),
            null,
            PresentationPage.FolderRecheckInterval,
            PresentationPage.FolderRecheckInterval);
    }

    /// A timer tick or the Try again button: sees whether the drive is there
    /// this time, then reads the cards again, so one that came back reads from
    /// its presentation.json.
    private async Task RecheckFolders()
    {
        if (_folders is null)
        {
            return;
        }
        try
        {
            // Recheck runs before Load so the states read after it reflect the drive as it is now.
            // Load catches its own failures, so this catch logs failures from Recheck.
            await _folders.Recheck();
            await Load();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(
                exception, "Could not look at the project folders again.");
        }
        // A timer tick is not a UI event, so nothing re-renders unless asked to.
        StateHasChanged();
    }

    /// A presentation changed or was removed elsewhere: reads the list again,
    /// so the change shows here. A presentation the reload adds is scrolled to
    /// when the list renders again.
    private async Task ReloadAfterOutsideChange()
    {
        // Ids present before the reload. The set is empty when nothing had loaded yet.
        var before = _presentations
            ?.Select(presentation => presentation._id)
            .ToHashSet() ?? [];
        await Load();
        var added = _presentations?.FirstOrDefault(
            presentation => !before.Contains(presentation._id));
        // Scrolling needs a list that already had items. If A and B were listed and the reload
        // gives A, B and C, it scrolls to C. A first fill or a previously empty list does not
        // scroll. Only the first new item is scrolled to.
        if (before.Count > 0 && added is not null)
        {
            _scrollToID = added._id;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Opening the dialog clears any folder message and the error from an earlier create attempt.
    /// </summary>
    private void OpenNew()
    {
        _folderMessage = null;
        _createError = null;
        _isNewOpen = true;
    }

    private void CloseNew()
    {
        _isNewOpen = false;
    }

    private async Task Create(NewPresentationRequest request)
    {
        _isCreating = true;
        _createError = null;
        try
        {
            // The starter is built on each call and gets _folders as it is, which may be null.
            var starter = new PresentationStartCommands(
                PresentationCommands, StoryboardQueries, StoryboardCommands,
                FileCommands, Logger, _folders);
            var result = await starter.Create(
                request.Prospect, request.Purpose, request.Folder,
                request.ProjectFolder);
            // The dialog closes before navigating, so the flag is already false if the page stays.
            _isNewOpen = false;
            // A storyboard error travels to the presentation's page in its query.
            var opened = $"presentations/{result.Presentation._id}";
            // EscapeDataString keeps the message intact in the query: "a b" becomes "a%20b".
            Navigation.NavigateTo(
                result.StoryboardError is null
                    ? opened
                    : $"{opened}?storyboardError={Uri.EscapeDataString(result.StoryboardError)}");
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not create a presentation.");
            // With folder support, an InvalidOperationException's message is shown as is. Any
            // other failure, or no folder support, gets a prefix: message X becomes "Could not
            // create the presentation: X".
            _createError = exception is InvalidOperationException && _folders is not null
                ? exception.Message
                : $"Could not create the presentation: {exception.Message}";
        }
        finally
        {
            // Runs on success and failure alike, so the dialog never stays busy.
            _isCreating = false;
        }
    }

    /// <summary>
    /// Worked out from the current states on every read, so it follows each reload.
    /// </summary>
    private string? RecentProjectFolder =>
        ProjectFolders.Recent(_states);

    /// The hosting's folder picker, when it serves this Razor circuit one.
    private IFolderChooser? Chooser =>
        Provider.GetService(typeof(IFolderChooser)) is IFolderChooser chooser &&
        chooser.IsAvailable
            ? chooser
            : null;

    /// "Open project folder…": a folder that's already there opens where it
    /// is, a piece that isn't a project folder reports why, and a picker that
    /// won't open leaves its path to be typed.
    private async Task OpenProjectFolder()
    {
        // The message clears first, so an outcome from an earlier attempt does not linger next to
        // a new one.
        _folderMessage = null;
        var chooser = Chooser;
        if (chooser is null)
        {
            _isOpenDialogOpen = true;
            return;
        }
        string? picked;
        try
        {
            // With a recent project folder, the picker starts in that folder's parent. Otherwise
            // it gets null as its start.
            picked = await chooser.PickFolder(
                RecentProjectFolder is { } recent
                    ? FolderPaths.ParentOf(recent)
                    : null);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception,
                "The folder picker did not open to open a project folder.");
            _folderMessage = "The folder picker did not open. Type the path instead.";
            return;
        }
        // A null result opens nothing and leaves the page as it was.
        if (picked is not null)
        {
            await OpenFolder(picked);
        }
    }

    /// <summary>
    /// _folders! holds because both callers start from the open buttons, and those render only when
    /// _folders is set.
    /// </summary>
    private async Task OpenFolder(string path)
    {
        _isOpening = true;
        _folderMessage = null;
        try
        {
            var state = await _folders!.Open(path);
            _isOpenDialogOpen = false;
            // A loaded folder with an id goes straight to its presentation. Every other outcome
            // reloads, so the recorded folder shows as a card, then explains itself in the live
            // region.
            if (state is { Status: ProjectFolderStatus.Loaded, PresentationID: { } presentationID })
            {
                Navigation.NavigateTo($"presentations/{presentationID}");
                return;
            }
            await Load();
            // StorageUnavailable, NotFound and Empty get their own messages. Every other status
            // falls to UnreadableLine.
            _folderMessage = state.Status switch
            {
                ProjectFolderStatus.StorageUnavailable =>
                    ProjectFolders.NotOpened(state.Reason),
                ProjectFolderStatus.NotFound =>
                    ProjectFolders.NotFound(state.Path),
                ProjectFolderStatus.Empty =>
                    "No presentation in that folder. A project folder holds presentation.json and the files beside it.",
                _ => ProjectFolders.UnreadableLine(state)
            };
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not open a project folder.");
            // On failure the dialog closes too, and the message shows in the page's live region.
            _isOpenDialogOpen = false;
            _folderMessage = $"Could not open the folder: {exception.Message}";
        }
        finally
        {
            _isOpening = false;
        }
    }

    /// <summary>
    /// Stores the path, display name and opener button id that the confirm prompt reads when it
    /// renders.
    /// </summary>
    private void AskRemove(string path, string name, string openerID)
    {
        _folderMessage = null;
        _removing = (path, name, openerID);
    }

    /// Forgets a project folder card: the folder stays on disk, this computer
    /// stops carrying the path.
    private async Task Remove()
    {
        // Without folder commands there is nothing to remove through, so it returns early.
        if (_removing is not var (path, name, _) || _folders is null)
        {
            return;
        }
        try
        {
            await _folders.Remove(path);
        }
        catch (Exception exception)
        {
            // A failed remove is logged and reported, but the prompt still closes and the list
            // still reloads.
            Logger.AddToErrorLog(
                exception, "Could not remove a project folder from this computer's list.");
            _folderMessage = $"Could not remove {name} from this computer: {exception.Message}";
        }
        _removing = null;
        await Load();
    }

    /// No presentations and no project folder card, so the page doesn't read
    /// as empty while a folder is the only thing this computer knows about.
    private bool IsEmpty =>
        _presentations is { Count: 0 } && !NotLoaded.Any();

    /// The recorded project folders that didn't load.
    private IEnumerable<ProjectFolderState> NotLoaded =>
        _states.Where(state => state.Status != ProjectFolderStatus.Loaded);

    /// <summary>
    /// Only the folder-less text says the presentation lives in one folder.
    /// </summary>
    private string EmptyStateText =>
        _folders is not null
            ? "A presentation plans one prospect's video: the brief, the storyboard and the media."
            : "A presentation plans one prospect's video: the brief, the storyboard and the media, in one folder.";

    /// <summary>
    /// Shared by the list items and the scroll call, so the id the scroll looks up is the one the
    /// item has.
    /// </summary>
    private static string ItemID(Guid presentationID) =>
        $"vp-presentation-item-{presentationID:N}";

    /// <summary>
    /// Null when no recorded folder state carries this presentation's id.
    /// </summary>
    private ProjectFolderState? StateOf(Presentation presentation) =>
        _states.FirstOrDefault(state => state.PresentationID == presentation._id);

    /// <summary>
    /// Blazor calls this because the page implements IDisposable. It disposes the follower and the
    /// recheck timer, and either may be null if initialization did not reach it.
    /// </summary>
    public void Dispose()
    {
        _follower?.Dispose();
        _recheck?.Dispose();
    }
}
