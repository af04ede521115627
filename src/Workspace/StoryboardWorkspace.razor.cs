using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Blick;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

public partial class StoryboardWorkspace : ComponentBase, IAsyncDisposable
{
	// The reason the last save failed, short enough to put inside a sentence.
	private string? SaveProblem =>
		_loop is { State: SaveState.Error } ? _loop.ErrorText?.Trim().TrimEnd('.') : null;

	// The question before leaving the storyboard.
	private string LeaveQuestionMessage =>
		SaveProblem is not { Length: > 0 } problem
			? "Your last change hasn't finished saving. Stay to let it finish, or " +
				"leave and lose it."
			: $"Your last change didn't save: {problem}. Stay to fix it, or " +
				"leave and lose it.";

	// The note shown when unsaved changes keep another storyboard from opening.
	private string SwitchBlockedMessage =>
		SaveProblem is not { Length: > 0 } problem
			? $"“{_storyboard!.Title}” has changes that didn't save, so it stays open " +
				"and the other storyboard was not opened. Fix that, then " +
				"switch again."
			: $"“{_storyboard!.Title}” has changes that didn't save: {problem}. It " +
				"stays open and the other storyboard was not opened. Fix " +
				"that, then switch again.";

	/// <summary>The handle through which others work with this screen.</summary>
	public StoryboardWorkspaceHandle Handle => _handle;

	/// <summary>The storyboard to work on.</summary>
	[Parameter, EditorRequired] public Guid StoryboardID { get; set; }

	/// <summary>Content for the document head.</summary>
	[Parameter] public RenderFragment? HeadContent { get; set; }

	/// <summary>Standing notes the screen shows above the work.</summary>
	[Parameter] public RenderFragment? NoticeContent { get; set; }

	/// <summary>Shown in place of the media pane's own content.</summary>
	[Parameter] public RenderFragment? MediaStandIn { get; set; }

	/// <summary>Extra tabs for the host's own working areas.</summary>
	[Parameter] public IReadOnlyList<WorkspaceTab>? ExtraTabs { get; set; }

	/// <summary>Tab keys in the order they take. Listed keys come first, in this order; the rest keep the place they get from <see cref="WorkspaceTab.Position"/> or their place in the list of tabs.</summary>
	[Parameter] public IReadOnlyList<string>? TabOrder { get; set; }

	/// <summary>The host's chat for this storyboard.</summary>
	[Parameter] public RenderFragment<StoryboardChatContext>? ChatContent { get; set; }

	/// <summary>How the chat is set up: its pane label, its quick prompts, and who owns the conversation. Leave it out for a conversation about the storyboard itself.</summary>
	[Parameter] public StoryboardChatHost? ChatHost { get; set; }

	/// <summary>The running time the show should come to, when there is one.</summary>
	[Parameter] public double? TargetSeconds { get; set; }

	/// <summary>Put below the columns.</summary>
	[Parameter] public RenderFragment? FootContent { get; set; }

	/// <summary>Renders the save status.</summary>
	[Parameter] public RenderFragment<StoryboardSaveStatus>? SaveStatusContent { get; set; }

	/// <summary>The key of the tab in front.</summary>
	[Parameter] public string? SelectedTab { get; set; }

	/// <summary>Told when another tab is selected, by a click or through the handle.</summary>
	[Parameter] public EventCallback<string> SelectedTabChanged { get; set; }

	/// <summary>Asked to reveal an item outside the workspace.</summary>
	[Parameter] public EventCallback<string> OnReveal { get; set; }

	/// <summary>Told when the media or chat pane is resized.</summary>
	[Parameter] public EventCallback<int> MediaWidthChanged { get; set; }
	[Parameter] public EventCallback<int> ChatWidthChanged { get; set; }

	/// <summary>Whether the media pane is collapsed.</summary>
	[Parameter] public bool MediaCollapsed { get; set; }
	[Parameter] public EventCallback<bool> MediaCollapsedChanged { get; set; }

	/// <summary>Whether the chat pane is collapsed.</summary>
	[Parameter] public bool ChatCollapsed { get; set; }
	[Parameter] public EventCallback<bool> ChatCollapsedChanged { get; set; }

	// Handed on only when the host listens for reveals.
	private EventCallback<string> RevealCallback =>
		OnReveal.HasDelegate ? EventCallback.Factory.Create<string>(this, Reveal) : default;

	private string EffectiveChatPaneLabel =>
		string.IsNullOrWhiteSpace(ChatHost?.PaneLabel) ? DefaultChatPaneLabel : ChatHost.PaneLabel.Trim();

	// Whether the chat is busy, as reported by the host or through the chat context.
	private void SetChatBusy(bool isBusy) => _isChatBusyReported = isBusy;
	private bool ChatIsBusy => (ChatHost?.IsBusy ?? false) || _isChatBusyReported;

	// The panes of the narrow layout; the chat's label says when it is replying out of sight.
	private IReadOnlyList<TabItem> PaneTabs => new[]
	{
		new TabItem("media", "Media"),
		new TabItem("work", "Work"),
		new TabItem("chat", ChatIsBusy && _layout.NarrowPane != "chat" ? $"{EffectiveChatPaneLabel}{ReplyingSuffix}" : EffectiveChatPaneLabel),
	};

	// The column widths as CSS variables.
	private string PanelWidthStyle =>
		FormattableString.Invariant($"--vp-media-width: {_layout.EffectiveMediaWidth}px; --vp-chat-width: {_layout.EffectiveChatWidth}px;");

	private string EffectiveChatOwnerKind => string.IsNullOrWhiteSpace(ChatHost?.OwnerKind) ? "Storyboard" : ChatHost.OwnerKind;

	/// <summary>
	/// Without an owner kind, the storyboard owns the chat and ChatHost.OwnerID is not used; before
	/// loading, the requested ID stands in.
	/// </summary>
	private Guid EffectiveChatOwnerID => string.IsNullOrWhiteSpace(ChatHost?.OwnerKind) ? _storyboard?._id ?? StoryboardID : ChatHost.OwnerID;

	/// <summary>
	/// The leading space lets this be appended straight after another class name.
	/// </summary>
	private string PaneClass(string pane) => _layout.NarrowPane == pane ? string.Empty : " is-inactive";

	/// <summary>
	/// Null while nothing is loaded or the storyboard has no keyframes.
	/// </summary>
	private StoryboardSummary? Summary =>
		_storyboard is not null && _storyboard.Keyframes.Count > 0
			? StoryboardSummary.Of(_storyboard.Keyframes)
			: null;

	private RunningTimeFoot? RunningFoot =>
		_storyboard is not null
			? RunningTime.Foot(RunningTime.Total(_storyboard), TargetSeconds)
			: null;

	private WorkspaceTab? ExtraTab(string key) => ExtraTabs?.FirstOrDefault(tab => tab.Key == key);

	private StoryboardWorkTab? WorkTabOf(string key) => _builtInTabs.Where(entry => entry.Tab.Key == key).Select(entry => entry.Category).FirstOrDefault();

	// The chat's quick prompts for one tab: the tab's own, then those of the open shot, then the host's, with none repeated.
	private IReadOnlyList<string> QuickPromptsFor(string key) =>
		(WorkTabOf(key) is { } workTab ? StoryboardQuickPrompts.For(workTab) : ExtraTab(key)?.QuickPrompts ?? [])
			.Concat(OpenShotQuickPrompts(key))
			.Concat(ChatHost?.QuickPrompts ?? [])
			.Distinct()
			.ToList();

	// The context for the chat, built anew on each read so it always names the current storyboard and tab.
	public StoryboardChatContext ChatContext =>
		new(
			EffectiveChatOwnerKind,
			EffectiveChatOwnerID,
			_storyboard?._id ?? StoryboardID,
			_storyboard?.BinFolder ?? string.Empty,
			_tab,
			WorkTabOf(_tab),
			QuickPromptsFor(_tab),
			[.. _selectedItems.Select(item => item.RelativePath)],
			EventCallback.Factory.Create<bool>(this, SetChatBusy),
			_handle);

	// The built-in tabs with the extra ones placed among them: a tab with a Position is inserted at that place, the rest go last in the order they are listed. TabOrder then puts the tabs it names first, in its order.
	private static IReadOnlyList<TabItem> ArrangeTabs(IReadOnlyList<WorkspaceTab>? extraTabs, IReadOnlyList<string>? tabOrder)
	{
		var tabs = _builtInTabs.Select(entry => entry.Tab).ToList();
		if (extraTabs is not null)
		{
			foreach (var tab in extraTabs.Where(tab => tab.Position is not null)
				.OrderBy(tab => tab.Position))
			{
				// Extra tabs are inserted in ascending Position, so each index counts those
				// already inserted. Out-of-range places are clamped: with 3 tabs, Position 7 lands
				// at index 3 (last) and -1 at index 0.
				tabs.Insert(Math.Clamp(tab.Position!.Value, 0, tabs.Count), new(tab.Key, tab.Label));
			}
			tabs.AddRange(extraTabs.Where(tab => tab.Position is null).Select(tab => new TabItem(tab.Key, tab.Label)));
		}
		if (tabOrder is null)
		{
			return tabs;
		}
		// Repeated keys count once, and keys that name no tab are dropped.
		var listed = tabOrder.Distinct().Select(key => tabs.FirstOrDefault(tab => tab.Key == key)).OfType<TabItem>().ToList();
		return [.. listed, .. tabs.Where(tab => !listed.Contains(tab))];
	}

	protected override void OnInitialized()
	{
		Reconciler.Indexed += OnIndexed;
		// _currentCards is shared with the flow rather than copied, so both see the same cards.
		_pick = new MediaPickFlow(MediaItems, StyleStampCommands, Reconciler, FirstFrameWriter, Logger, _currentCards);
		_pick.CalloutChanged += text => _callout = text;
		_pick.Announced += text => _announcement = text;
		_pick.ItemUsed += Remember;
		_pick.Stamped += ReloadMediaForHandle;
		_handle = new StoryboardWorkspaceHandle(
			new StoryboardWorkspacePaths(
				() => _storyboard,
				() => _mediaByID,
				UpdateKeyframeForHandle,
				ChangeList,
				ShowTab,
				() => OnReveal.HasDelegate,
				Reveal,
				ReloadMediaForHandle,
				ReadAgainForHandle,
				(keyframeID, section, returnTo) => ShowShot(keyframeID, section, returnTo),
				(keyframeID, section, returnTo) => ShowShot(keyframeID, section, false, returnTo),
				GoToCharacter,
				GoToLocation,
				ReturnToShowingTab,
				() => _loadSettled.Task,
				ShowChatPane));
	}

	protected override async Task OnParametersSetAsync()
	{
		AdoptLayoutParameters();
		// Rebuilt on every parameter pass, so tabs the host adds or removes take effect.
		_tabItems = ArrangeTabs(ExtraTabs, TabOrder);

		// The tab asked for, when there is such a tab.
		var requested = SelectedTab is { } selection && _tabItems.Any(tab => tab.Key == selection)
			? selection
			: null;

		if (_loadedID != StoryboardID)
		{
			// A fresh source is made only once the last one has settled; while a load is still
			// running, callers waiting through the handle keep the pending task and are released
			// when the newest load settles.
			if (_loadSettled.Task.IsCompleted)
			{
				_loadSettled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			}
			// The storyboard being left must save first; if it can't, it stays open.
			if (!await SavedBeforeLeaving())
			{
				_isSwitchBlocked = true;
				// A blocked switch still settles the wait, so callers of the handle don't hang.
				// _loadedID stays unchanged, so the next parameter pass tries the switch again.
				_loadSettled.TrySetResult();
				return;
			}
			await LeaveCurrent();
			_loadedID = StoryboardID;
			_tab = requested ?? _tabItems[0].Key;
			_lastSelectedTabParameter = SelectedTab;
			await Load(StoryboardID);
		}
		else
		{
			// The parameters point at the loaded storyboard again, so the blocked-switch note goes
			// away.
			_isSwitchBlocked = false;
			if (!_tabItems.Any(tab => tab.Key == _tab))
			{
				// The host may have added or removed tabs, including the one on screen.
				_tab = _tabItems[0].Key;
			}
			// A SelectedTab that doesn't match a tab is recorded but otherwise ignored, and the
			// narrow layout keeps its pane.
			if (SelectedTab != _lastSelectedTabParameter)
			{
				// A tab asked for from outside is honored only when the parameter changed.
				_lastSelectedTabParameter = SelectedTab;
				if (requested is null)
				{
					return;
				}
				if (requested != _tab)
				{
					await SwitchTo(requested);
				}
				_layout.NarrowPane = "work";
			}
		}
	}

	// Hands the typed edits still open over to be saved.
	private async Task FlushTypedEdits()
	{
		// Without a save loop there is nowhere for the edits to go, so the editors are left alone.
		if (_loop is null)
		{
			return;
		}
		if (_rail is not null)
		{
			await _rail.FlushEdits();
		}
		if (_shotScreen is not null)
		{
			await _shotScreen.FlushEdits();
		}
		if (_script is not null)
		{
			await _script.FlushEdits();
		}
	}

	// Saves what the tab being left has in hand, lets go of its page, and moves to the next tab.
	private async Task SwitchTo(string key)
	{
		// Typed edits must reach the save loop before it flushes, or the flush would miss the last
		// keystrokes.
		await FlushTypedEdits();

		if (_loop is not null)
		{
			await _loop.Flush();
		}

		// The shot screen and the rail both live on the storyboard tab, so leaving it drops both
		// references; later flushes then skip them.
		if (_tab == StoryboardTabKey)
		{
			_shotScreen = null;
		}
		if (_tab == StoryboardTabKey)
		{
			_rail = null;
		}
		if (_tab == ScriptTabKey)
		{
			_script = null;
		}

		_tab = key;
		RefreshPromptLines();
	}

	// The project the extra prompt lines are read for; none unless the chat host names its owner.
	private Guid? PromptLinesProjectID => string.IsNullOrWhiteSpace(ChatHost?.OwnerKind) ? null : ChatHost.OwnerID;

	private async Task RefreshPromptLines()
	{
		if (!await ReadPromptLines(_loadVersion))
		{
			return;
		}
		StateHasChanged();
		_handle.RaiseChanged();
	}

	// Keeps the lines read only if no other load has begun since; tells whether anything changed.
	private async Task<bool> ReadPromptLines(int version)
	{
		try
		{
			// Without a project, the read yields an empty list, which still replaces lines held
			// from before.
			var lines = PromptLinesProjectID is { } projectID
				? await PromptLinesSource.For(projectID)
				: [];
			// A stale read, or lines equal to those already held, report no change, so no
			// re-render follows.
			if (version != _loadVersion || lines.SequenceEqual(_handle.ExtraPromptLines))
			{
				return false;
			}
			_handle.ExtraPromptLines = lines;
		}
		catch (Exception ex)
		{
			Logger.AddToErrorLog(ex, "Could not read the extra prompt lines.");
			// A failure from a superseded load shows no callout on the storyboard now open.
			if (version != _loadVersion)
			{
				return false;
			}
			// Returns true so the callout is rendered.
			_callout = "The extra prompt lines couldn't be read, so the prompts here may be missing them.";
		}
		return true;
	}

	private async Task SelectTab(string key)
	{
		await SwitchTo(key);
		// Recorded before the host is told, so the value the host echoes back is not taken as a
		// new request.
		_lastSelectedTabParameter = key;
		await SelectedTabChanged.InvokeAsync(key);
	}

	// Puts one of the tabs in front from outside the page, when the screen has it.
	public async Task ShowTab(string key)
	{
		// Keys with no tab on this screen are ignored.
		if (!_tabItems.Any(tab => tab.Key == key))
		{
			return;
		}
		if (key != _tab)
		{
			await SelectTab(key);
		}
		_layout.NarrowPane = "work";
		StateHasChanged();
	}

	// Saves what is pending and tells whether nothing is left unsaved.
	private async Task<bool> SavedBeforeLeaving()
	{
		// Nothing is loaded, so nothing can be lost.
		if (_loop is null)
		{
			return true;
		}
		await FlushTypedEdits();
		await _loop.Flush();
		// A failed save leaves the changes pending, which makes this false.
		return !_loop.HasUnsavedChanges;
	}

	// Loads another storyboard, after the one before it has been left.
	private async Task Load(Guid id)
	{
		// Each load takes a new version. Only the newest load settles the wait, and prompt lines
		// read for an older version are thrown away.
		var version = ++_loadVersion;
		try
		{
			await LoadStoryboard(id, version);
		}
		finally
		{
			if (version == _loadVersion)
			{
				_loadSettled.TrySetResult();
			}
		}
	}

	// Before navigating away with unsaved changes, asks whether to stay or leave and lose them.
	private async Task BeforeNavigating(LocationChangingContext context)
	{
		// While the question is still open, any further navigation is refused without asking
		// again.
		if (_leaveAnswer?.Task is { IsCompleted: false })
		{
			context.PreventNavigation();
			return;
		}
		if (_loop is not { HasUnsavedChanges: true } loop)
		{
			return;
		}
		if (await SavedBeforeLeaving())
		{
			return;
		}
		// The navigation waits on the user's answer; a cancelled navigation closes the question.
		var answer = _leaveAnswer = new TaskCompletionSource<bool>();
		// When the navigation is cancelled, the question closes as if "stay" had been chosen;
		// disposing the registration stops a later cancel from closing a newer question.
		using var navigationCancelled = context.CancellationToken.Register(() => CloseLeaveQuestion(answer));
		await InvokeAsync(StateHasChanged);
		if (await answer.Task)
		{
			// Leaving gives up the edits that could not be saved.
			loop.DiscardUnsavedChanges();
		}
		else
		{
			context.PreventNavigation();
		}
	}

	// Closes the question as answered "stay"; the screen may already be disposed.
	private void CloseLeaveQuestion(TaskCompletionSource<bool> answer)
	{
		// Has no effect when the user has already answered.
		answer.TrySetResult(false);
		try
		{
			_ = InvokeAsync(() =>
			{
				// The field is cleared only if no newer question has replaced this one.
				if (_leaveAnswer == answer)
				{
					_leaveAnswer = null;
				}
				StateHasChanged();
			});
		}
		catch (ObjectDisposedException)
		{
		}
	}

	// The user's answer to the question before leaving.
	private Task AnswerLeave(bool leave)
	{
		// The field is cleared before the answer is set, so the navigation that resumes sees no
		// open question.
		var answer = _leaveAnswer;
		_leaveAnswer = null;
		answer?.TrySetResult(leave);
		return Task.CompletedTask;
	}

	// Saves and lets go of everything the screen holds for the current storyboard.
	private async Task LeaveCurrent()
	{
		_isSwitchBlocked = false;
		_isChatBusyReported = false;
		StopCardPictures();
		await FlushTypedEdits();
		var loop = _loop;
		if (loop is not null)
		{
			// Unsubscribed before the final save, so state changes from that save don't reach this
			// screen.
			loop.StateChanged -= OnSaveStateChanged;
			await loop.FlushAndDispose();
		}
		_loop = null;
		_rail = null;
		_script = null;
		_storyboard = null;
		_isNotFound = false;
		_loadError = null;
		_callout = null;
		_announcement = "";
		_selection = new HashSet<Guid>();
		_selectedItems = [];
		_isStoryboardBusy = false;
		_mediaByID = new Dictionary<Guid, MediaItem>();
		// Cleared in place rather than replaced, because the same collection was handed to the
		// media pick flow when it was made, and that flow keeps reading it.
		_currentCards.Clear();
		_handle.ExtraPromptLines = [];
		_pick.Detach();
		_assetPickID = null;
		_shotScreen = null;
		_openShotID = null;
		_openShotReturn = null;
		_railFocusOnOpenShot = null;
		// The handle's status goes back to idle, so a save error from the storyboard just left
		// doesn't carry over.
		_handle.SetSaveState(SaveState.Idle, null);
		_handle.RaiseChanged();
	}
}
