using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Concurrent;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

/// <summary>
/// Shows one storyboard and saves what you change a moment after you stop (<see cref="StoryboardSaveLoop"/>).
/// </summary>
public partial class StoryboardWorkspace : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Reads the storyboard that <paramref name="id"/> names and shows it; or that there is no such one.
    /// A load that is overtaken by a later one shows nothing.
    /// </summary>
    private async Task LoadStoryboard(Guid id, int version)
    {
        try
        {
            var storyboard = await Queries.ByID(id);

            // A later load raised _loadVersion while this one awaited; this result is stale and is
            // dropped, so only the latest load ever shows.
            if (version != _loadVersion) return;

            if (storyboard is null)
            {
                _isNotFound = true;

                return;
            }

            await ReadPromptLines(version);

            // Checked again because reading the prompt lines awaited too; a load overtaken there
            // leaves no save loop behind.
            if (version != _loadVersion) return;

            _loop = new StoryboardSaveLoop(
                storyboard,
                Commands,
                Queries,
                Logger,
                null,
                Time);

            _loop.StateChanged += OnSaveStateChanged;

            StartCardPictures(storyboard, _loop);

            _storyboard = storyboard;

            _pick.Attach(storyboard, _loop);

            // Both start equal, so the title box counts as untouched.
            _title = _shownTitle = storyboard.Title;

            await LoadMedia();

            _handle.RaiseChanged();
        }
        catch (Exception exception)
        {
            // A failure of an overtaken load is neither logged nor shown; the later load reports
            // for itself.
            if (version != _loadVersion) return;

            Logger.AddToErrorLog(exception, "Could not load a storyboard.");

            _loadError = exception.Message;
        }
    }

    /// <summary>
    /// Applies a change that did not come from this page: lets the save loop take it in, then reads the
    /// media and the prompt lines again.
    /// </summary>
    /// <remarks>
    /// A board that has not loaded clears its not-found and failure state and is read once more; one that
    /// neither was not found nor failed is left as it is.
    /// </remarks>
    public async Task FollowOutsideChange()
    {
        if (_loop is not { } loop || _storyboard is not { } storyboard)
        {
            // A board still loading, or loaded, is left alone; only a not-found or failed board is
            // read again.
            if (!_isNotFound && _loadError is null) return;

            // TryAgain clears the load error; the not-found flag is cleared here.
            _isNotFound = false;

            await TryAgain();

            StateHasChanged();

            return;
        }

        await loop.FollowOutsideChange();

        // While the loop followed the change, a new load may have replaced _storyboard; that load
        // shows its own board, so this one stops.
        if (!ReferenceEquals(storyboard, _storyboard)) return;

        // An unsaved title edit is kept; otherwise the shown title follows the board.

        if (_title == _shownTitle)
        {
            _title = _shownTitle = storyboard.Title;
        }

        await LoadMedia();

        // Passes the current version, so this read is not taken as overtaken.
        await ReadPromptLines(_loadVersion);

        StateHasChanged();

        _handle.RaiseChanged();
    }

    /// <summary>Tries reading the storyboard again, after a first attempt failed.</summary>
    private async Task TryAgain()
    {
        _loadError = null;

        await Load(StoryboardID);
    }

    /// <summary>
    /// Takes over a layout parameter that the owner page changed; a parameter that did not change leaves
    /// the panel as the user left it.
    /// </summary>
    private void AdoptLayoutParameters()
    {
        // A layout adopts a parameter change; everything after it (the panel width, the gestures made
        // since) it keeps.

        if (MediaCollapsed != _seenMediaCollapsed)
        {
            // Keeping the seen value means a later render with the same parameter leaves the
            // user's own change alone.
            _layout.MediaCollapsed = (_seenMediaCollapsed = MediaCollapsed).Value;
        }

        if (ChatCollapsed != _seenChatCollapsed)
        {
            _layout.ChatCollapsed = (_seenChatCollapsed = ChatCollapsed).Value;
        }

        if (MediaWidth != _seenMediaWidth)
        {
            // Only a floor: a parameter of 180 becomes 240, one of 300 stays 300.
            _layout.MediaWidth = Math.Max(WorkspaceLayout.MinimumPanelWidth, (_seenMediaWidth = MediaWidth).Value);
        }

        if (ChatWidth != _seenChatWidth)
        {
            _layout.ChatWidth = Math.Max(WorkspaceLayout.MinimumPanelWidth, (_seenChatWidth = ChatWidth).Value);
        }
    }

    // ===== Panes & panels ========================================================

    /// <summary>Chooses a pane by its key — the tablet's pane button.</summary>
    private void SelectPane(string key)
    {
        _layout.NarrowPane = key;
    }

    /// <summary>Shows the chat — the panel it is in, or the pane of the tablet's pane buttons.</summary>
    private void ShowChatPane()
    {
        SelectPane("chat");

        // Opens the panel only when it is put away, since toggling would otherwise close it.
        if (_layout.ChatCollapsed) ToggleChat();

        StateHasChanged();
    }
    /// <summary>
    /// Brings the media file of <paramref name="reference"/> to the front of the panel once it is
    /// shown — opening that panel first, when it is put away — and hands back the file's position among
    /// the files, or 0 when the panel lists no such file. The chat reveals a file this way.
    /// </summary>
    public async Task<int> ShowMediaFile(string reference)
    {
        // Showing acts on the workspace's page, on its renderer's task.

        await InvokeAsync(async () =>
        {
            SelectPane("media");

            // Opens the panel only when it is put away, since toggling would otherwise close it.
            if (_layout.MediaCollapsed) await ToggleMedia();

            StateHasChanged();
        });

        // The panel's file list is rendered once, in the render after opening: wait for that, and come
        // back empty when it never comes (the page was left meanwhile).

        try
        {
            // WaitAsync throws TimeoutException once MediaPool.ShowFileWait passes without the
            // render that completes this task, and the request then answers 0.
            await _mediaPoolRendered.Task.WaitAsync(MediaPool.ShowFileWait);
        }
        catch (TimeoutException)
        {
            return 0;
        }

        // Without a media panel there is no file to show, so the answer is 0.
        return _mediaPool is null
            ? 0
            : await _mediaPool.ShowFile(reference);
    }

    /// <summary>Opens or puts away the media panel, and remembers it.</summary>
    private Task ToggleMedia()
    {
        _layout.MediaCollapsed = !_layout.MediaCollapsed;

        return MediaCollapsedChanged.InvokeAsync(_layout.MediaCollapsed);
    }

    /// <summary>Opens or puts away the chat panel, and remembers it.</summary>
    private Task ToggleChat()
    {
        _layout.ChatCollapsed = !_layout.ChatCollapsed;

        return ChatCollapsedChanged.InvokeAsync(_layout.ChatCollapsed);
    }
    /// <summary>
    /// Sets the media panel's width — clamped inside its frame's bounds — live, and remembers it so
    /// neither re-render sets it back.
    /// </summary>
    private Task ResizeMedia(int width)
    {
        var clamped = _layout.Clamp(width);

        // An unchanged width does not notify the owner page.
        if (clamped == _layout.MediaWidth) return Task.CompletedTask;

        _layout.MediaWidth = clamped;

        return MediaWidthChanged.InvokeAsync(clamped);
    }

    /// <summary>
    /// Sets the chat panel's width — clamped inside its frame's bounds — live, and remembers it so
    /// neither re-render sets it back.
    /// </summary>
    private Task ResizeChat(int width)
    {
        var clamped = _layout.Clamp(width);

        if (clamped == _layout.ChatWidth) return Task.CompletedTask;

        _layout.ChatWidth = clamped;

        return ChatWidthChanged.InvokeAsync(clamped);
    }
    /// <summary>
    /// Takes the largest width a panel may have; a width that is not positive is ignored.
    /// </summary>
    private void SetMaximumPanelWidth(int maximum)
    {
        // A maximum of 0 or less is dropped and the previous one kept.
        if (maximum > 0) _layout.MaximumPanelWidth = maximum;
    }

    /// <summary>Keeps the ids the media panel has selected.</summary>
    private void OnSelectionChanged(IReadOnlySet<Guid> selection)
    {
        // ToHashSet copies the set, so later changes to the panel's set leave this one as it is.
        _selection = selection.ToHashSet();
    }

    private void OnSelectedItemsChanged(IReadOnlyList<MediaItem> items)
    {
        _selectedItems = items;
    }
    // ===== Title, requests & the player ==========================================

    /// <summary>A title or prompt edit was made — start settling.</summary>
    private Task OnEdited()
    {
        // Before the board loads there is no loop, and the edit is ignored.
        _loop?.Edited();

        return Task.CompletedTask;
    }

    /// <summary>A prompt editor lost focus — save what it holds now.</summary>
    private Task OnCommit()
    {
        return _loop is not null ? _loop.CommitNow() : Task.CompletedTask;
    }

    /// <summary>Saves the title box's text as the storyboard's title, if it changed and is not empty.</summary>
    private async Task CommitTitle()
    {
        if (_storyboard is null || _loop is null) return;

        // Surrounding spaces are removed: "  Intro " becomes "Intro".
        var candidate = _title.Trim();

        if (candidate == _storyboard.Title) return;

        // An all-space or empty title is refused and the saved one shown again.
        if (candidate.Length == 0)
        {
            _announcement = "A storyboard needs a title. The previous title is kept.";

            _title = _shownTitle = _storyboard.Title;

            return;
        }

        // The loop saves this same storyboard object, so setting the title here is what CommitNow
        // writes.
        _storyboard.Title = candidate;

        // _title equal to _shownTitle marks the box as untouched, so outside changes and
        // save-state updates may replace it.
        _title = _shownTitle = candidate;

        await _loop.CommitNow();
    }
    /// <summary>The title box takes Enter as "save it now" and Escape as "put the title back".</summary>
    private async Task TitleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await CommitTitle();
        }
        else if (e.Key == "Escape" && _storyboard is not null)
        {
            _title = _shownTitle = _storyboard.Title;
        }
    }

    // ===== Transient records away from their owning sections =======================

    /// <summary>Goes to the file cabinet and scrolls to <paramref name="relativePath"/>'s card.</summary>
    private Task Reveal(string relativePath)
    {
        return OnReveal.InvokeAsync(relativePath);
    }

    /// <summary>
    /// After a render: lets a waiting media panel request go on, wires the drag, closes an open shot that
    /// is gone, and puts the focus that was waiting for this render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // TrySetResult rather than SetResult, because every later render repeats this and must not
        // throw.
        if (_mediaPool is not null) _mediaPoolRendered.TrySetResult();

        await WireDrag();

        // The shot id is still set but OpenShot is null, so that shot no longer exists; it is
        // closed and announced. Skipped before the board loads.
        if (_openShotID is not null && _storyboard is not null && OpenShot is null)
        {
            _openShotID = null;
            _shotScreen = null;
            _announcement = $"Shot {_openShotNumber} was removed.";
            StateHasChanged();
        }

        if (_railFocusOnOpenShot is { } focusOpen && _rail is not null)
        {
            _railFocusOnOpenShot = null;
            // Cleared first, so the focus is placed only once.
            _rail.FocusAfterRender(focusOpen, "open-shot");
        }

        if (_focusAfterRenderID is null) return;

        // A control the focus was waiting for may only have appeared on this render.

        var elementID = _focusAfterRenderID;

        // Cleared before the awaited call, so a render during it cannot focus the element a second
        // time.
        _focusAfterRenderID = null;

        await Script.Invoke("focusElement", elementID);
    }

    /// <summary>Goes to the character sheet that records <paramref name="sheetID"/>.</summary>
    private async Task GoToCharacter(Guid sheetID)
    {
        if (_storyboard is null) return;

        // Checked before the current id is set, so a removed character is never selected.
        if (_storyboard.CharacterSheets.All(sheet => sheet._id != sheetID))
        {
            await ShowMissingRecord("That character is no longer in this storyboard.");

            return;
        }

        _currentCards.CurrentCharacterID = sheetID;

        // The N format gives 32 hex digits without hyphens, matching the pick control's element
        // id.
        _focusAfterRenderID = $"ch-{sheetID:N}-pick";

        await ShowTab(CharactersTabKey);
    }

    /// <summary>Goes to the location that records <paramref name="locationID"/>.</summary>
    private async Task GoToLocation(Guid locationID)
    {
        if (_storyboard is null) return;

        if (_storyboard.Locations.All(location => location._id != locationID))
        {
            await ShowMissingRecord("That location is no longer in this storyboard.");

            return;
        }

        _currentCards.CurrentLocationID = locationID;

        _focusAfterRenderID = $"loc-{locationID:N}-pick";

        await ShowTab(LocationsTabKey);
    }

    /// <summary>Puts a short explanation of a record that is gone in the Storyboard tab's call-out.</summary>
    private async Task ShowMissingRecord(string text)
    {
        _callout = _announcement = text;

        await ShowTab(StoryboardTabKey);
    }

    /// <summary>
    /// Goes to what a recorded picture belongs to: a shot's start image, a character (also for one of its
    /// outfits), a location, a location view, or a prop and, for a prop state, that state.
    /// </summary>
    private async Task OpenPictureCheck(PictureRecord record)
    {
        if (_storyboard is not { } storyboard) return;

        switch (record.Kind)
        {
            case PictureRecordKind.Start:
            {
                await ShowShot(record.ID, ShotSection.StartImage);
                break;
            }
            case PictureRecordKind.CharacterSheet:
            {
                await GoToCharacter(record.ID);
                break;
            }
            case PictureRecordKind.Outfit:
            {
                // Finds the sheet that owns a variant with this id; when none does, nothing
                // happens.
                var sheet = storyboard.CharacterSheets.FirstOrDefault(
                    sheet => sheet.Variants.Any(variant => variant._id == record.ID));

                if (sheet is not null) await GoToCharacter(sheet._id);
                break;
            }
            case PictureRecordKind.Place:
            {
                await GoToLocation(record.ID);
                break;
            }
            case PictureRecordKind.PlaceView:
            {
                await GoToLocationView(record.ID);
                break;
            }
            case PictureRecordKind.Prop:
            case PictureRecordKind.PropState:
            {
                // One search serves both kinds: a prop matches by its own id or by the id of one
                // of its states.
                var prop = storyboard.Props.FirstOrDefault(
                    candidate => candidate._id == record.ID || candidate.States.Any(state => state._id == record.ID));

                // An unknown prop or state does nothing, with no call-out.
                if (prop is null) break;

                _currentCards.CurrentPropID = prop._id;

                // A Prop record clears any chosen state, so the prop itself is shown.
                _currentCards.CurrentPropStateID = record.Kind == PictureRecordKind.PropState ? record.ID : null;

                await ShowTab(PropsTabKey);
                break;
            }
        }
    }

    /// <summary>
    /// Goes to the base prompt and schedules the focus on its picture control: "Change" while a picture
    /// is saved and present, otherwise the picker.
    /// </summary>
    private async Task GoToBasePrompt()
    {
        // True only when a style picture is set, loaded and not missing.
        var picture = _storyboard?.BasePrompt.StyleReferenceMediaItemID is { } id
            && _mediaByID.TryGetValue(id, out var item) && !item.IsMissing;

        _focusAfterRenderID = picture ? "bp-style-change" : "bp-style-pick";

        await ShowTab(BasePromptTabKey);
    }

    // ===== Whole-bin drag =======================================================

    /// <summary>
    /// Registers this page's root element for dragging once it has rendered, and again after a render
    /// that replaced it.
    /// </summary>
    private async Task WireDrag()
    {
        // Registers only after the board loaded and the element has an id; the same id means it is
        // already registered.
        if (_storyboard is null || _workspace.Id is null || _workspace.Id == _dragRootID) return;

        // One reference serves every registration and is disposed when the page leaves.
        _selfReference ??= DotNetObjectReference.Create(this);

        // Only a successful registration records the root id, so a failed one is tried again on
        // the next render.
        if (await Script.Invoke("dragInit", _workspace, _selfReference))
        {
            _dragRootID = _workspace.Id;
        }
    }

    // ===== Saving & leaving =====================================================

    /// <summary>
    /// The loop changed its state or its error — update the shown status and the tab's end state once
    /// the work is on the UI's task.
    /// </summary>
    private void OnSaveStateChanged()
    {
        // Not awaited; the loop may raise this away from the renderer's task, and the work is
        // queued onto it.
        InvokeAsync(() =>
        {
            // An untouched title box follows the storyboard's title.
            if (_storyboard is { } storyboard && _title == _shownTitle)
            {
                _title = _shownTitle = storyboard.Title;
            }

            StateHasChanged();

            if (_loop is { } loop) _handle.SetSaveState(loop.State, loop.ErrorText);

            _handle.RaiseChanged();
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first, so no indexing event reloads media for a page that is leaving.
        Reconciler.Indexed -= OnIndexed;

        StopCardPictures();

        // A pending question about leaving is answered "no".
        _leaveAnswer?.TrySetResult(false);

        // Releases whatever waits for the load to settle.
        _loadSettled.TrySetResult();

        if (_loop is { } loop)
        {
            // Unsubscribed before the flush, so the flush's state changes never reach a disposed
            // page.
            loop.StateChanged -= OnSaveStateChanged;

            // Not awaited, so saving goes on after the page is gone; FlushOnLeave catches and logs
            // its own failures.
            FlushOnLeave(loop);
        }

        // dragDispose runs only when a registration succeeded.
        if (_dragRootID is not null)
        {
            await Script.Invoke("dragDispose", _workspace);
        }

        _selfReference?.Dispose();
    }

    private async Task FlushOnLeave(StoryboardSaveLoop loop)
    {
        try
        {
            // Typed edits go into the storyboard first, so the loop's last save includes them.
            await FlushTypedEdits();

            await loop.FlushAndDispose();
        }
        catch (Exception exception)
        {
            // Nobody can act on a save lost while leaving; leave the evidence for the log.

            Logger.AddToErrorLog(exception, "Could not save a storyboard while leaving it.");
        }
    }

    // ===== A material list and mappings =====================================

    /// <summary>The ids of every media file the storyboard's lists and character sheets reference.</summary>
    private static IEnumerable<Guid> ReferencedMediaIDs(Storyboard storyboard)
    {
        // Every slot gives one id, and duplicates are kept: a file used twice appears twice.
        IEnumerable<Guid?> referenced = storyboard.Keyframes
            .Select(keyframe => keyframe.ImageMediaItemID)
            .Concat(storyboard.Keyframes.Select(keyframe => keyframe.EndImageMediaItemID))
            .Concat(storyboard.Keyframes.Select(keyframe => keyframe.AssetMediaItemID))
            .Concat(storyboard.Keyframes.Select(keyframe => keyframe.CardImageMediaItemID))
            .Concat(storyboard.CharacterSheets.Select(sheet => sheet.ReferenceMediaItemID))
            .Concat(storyboard.CharacterSheets.Select(sheet => sheet.StarterMediaItemID))
            .Concat(storyboard.CharacterSheets.SelectMany(sheet => sheet.Variants)
                .Select(variant => variant.MediaItemID))
            .Concat(storyboard.Locations.Select(location => location.ReferenceMediaItemID))
            .Concat(storyboard.Locations.SelectMany(location => location.Views)
                .Select(view => view.MediaItemID))
            .Concat(storyboard.Props.Select(prop => prop.ReferenceMediaItemID))
            .Concat(storyboard.Props.SelectMany(prop => prop.States).Select(state => state.MediaItemID))
            .Append(storyboard.BasePrompt.StyleReferenceMediaItemID);

        // Empty slots are dropped, so only set ids are returned.
        return referenced.Where(id => id is not null).Select(id => id!.Value);
    }

    // ===== Picture refresh ==========================================================

    /// <summary>
    /// Re-reads the media once a file of this storyboard's bin has been indexed. Arrives on another
    /// thread, so the reading and the redraw take turns on the workspace's own task.
    /// </summary>
    private void OnIndexed(string kind, Guid ownerID)
    {
        // Only events for this storyboard's own bin cause a reload.
        if (kind != "Storyboard" || _storyboard is not { } storyboard || ownerID != storyboard._id)
        {
            return;
        }

        // Not awaited; ReloadMediaOnUIThread catches and logs its own failures.
        ReloadMediaOnUIThread();
    }

    /// <summary>
    /// Re-reads the media table and redraws — taking turns on this page's own task.
    /// </summary>
    private async Task ReloadMediaOnUIThread()
    {
        try
        {
            await InvokeAsync(async () =>
            {
                await ReloadMediaForHandle();
                _handle.RaiseChanged();
            });
        }
        catch (ObjectDisposedException)
        {
            // The page left before the work could turn: its context is gone with it.
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Refreshing a storyboard's media failed.");
        }
    }

    /// <summary>
    /// The handle's refresh action: indexes the storyboard's bin into the media rows, then follows the
    /// change like any outside one.
    /// </summary>
    private async Task ReadAgainForHandle()
    {
        // Without a bin folder there is nothing to index, and only the outside change is followed.
        if (_storyboard is { } storyboard && !string.IsNullOrWhiteSpace(storyboard.BinFolder))
        {
            await Reconciler.Reconcile("Storyboard", storyboard._id, storyboard.BinFolder);
        }

        await FollowOutsideChange();
    }

    private async Task ReloadMediaForHandle()
    {
        await LoadMedia();

        StateHasChanged();
    }

    // Looks a media file up among the loaded ones first, otherwise in the table.
    private async Task<MediaItem?> FindMedia(Guid id)
    {
        // A file already loaded is answered without a query; a failing query gives null and is
        // logged.
        if (_mediaByID.TryGetValue(id, out var cached)) return cached;

        try
        {
            return await MediaItems.ByID(id);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not look up a dragged media file.");

            return null;
        }
    }
}
