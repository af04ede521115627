using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using Microsoft.JSInterop;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>One shot's whole page: its identity, a tab for each part of the shot with a mark for whether it is complete,
///          and the editing of each part: who and where, the start image, the clip, the story and the linked file.</summary>
/// <remarks>
/// Everything you change saves itself, a moment after you stop typing rather than a control you must press.
/// </remarks>
public partial class ShotScreen : ComponentBase, IAsyncDisposable
{
    public const string ScreenID = "vp-shot-screen";

    private TypedDraft? _typingOrNull;
    private DotNetObjectReference<ShotScreen>? _selfReference;
    private Guid _boundID;
    private string? _settledTitle;
    private ShotSection? _seenSectionParameter;
    private bool _isSectionReportDue;
    /// <summary>
    /// Set by RefreshReadiness at every parameter change and keystroke, so it holds the draft that
    /// the current Readiness was computed from.
    /// </summary>
    private Keyframe _draft = null!;
    private bool _isAwaitingImagePick;
    private Guid? _imageAtPick;
    private bool _isAwaitingAssetPick;
    private Guid? _assetAtPick;
    private bool _isAwaitingEndImagePick;
    private Guid? _endImageAtPick;
    private Keyframe? _previous;
    private Keyframe? _next;
    private bool _isDisposed;
    private string? _moveError;

    /// <summary>
    /// Starts below any version, so the first parameters always run the focus step, even when
    /// OpenVersion is 0.
    /// </summary>
    private int _seenOpenVersion = -1;

    private string _prompt = "";
    private string _notes = "";
    private ShotFields _shot = ShotFields.Empty;
    private StoryFields _story = StoryFields.Empty;
    private string _durationText = "";

    private readonly HashSet<ShotSection> _moreOpen = [];

    private string _announcement = "";

    /// <summary>
    /// Created on first use; every failed save after typing stops is logged with the shot's number
    /// and ID rather than thrown.
    /// </summary>
    private TypedDraft Typing => _typingOrNull ??= new TypedDraft(exception =>
        Logger.AddToErrorLog(exception, $"Could not save shot {Number} ({Keyframe._id}) after typing stopped.", LogMetaData.None));

    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    [Inject]
    private IMediaTakeCommands Takes { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public Keyframe Keyframe { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public ShotMedia Media { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public ShotNavigation Navigation { get; set; } = null!;

    [Parameter]
    public StoryLine? SceneLine { get; set; }

    /// <summary>The screen that was behind this one: where the back control returns.</summary>
    [Parameter]
    public string BackLabel { get; set; } = "Storyboard";

    [Parameter]
    public string BackToKey { get; set; } = "storyboard";

    [Parameter]
    public IReadOnlyList<int> Scenes { get; set; } = [];

    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>The panel asked to be open; SectionChanged reports the one shown.</summary>
    [Parameter]
    public ShotSection? Section { get; set; }

    [Parameter]
    public EventCallback<ShotSection> SectionChanged { get; set; }

    /// <summary>A change in it asks for the shown panel, or what is still missing, to be focused again.</summary>
    [Parameter]
    public int OpenVersion { get; set; }

    [Parameter]
    public bool FocusFirstMissing { get; set; }

    /// <summary>The working copy, to be saved a moment after typing stops.</summary>
    [Parameter]
    public EventCallback<Keyframe> OnChanged { get; set; }

    /// <summary>The working copy, to be saved at once.</summary>
    [Parameter]
    public EventCallback<Keyframe> OnCommitNow { get; set; }

    [Parameter]
    public EventCallback<string> OnPickImage { get; set; }

    [Parameter]
    public EventCallback<string> OnPickAsset { get; set; }

    [Parameter]
    public EventCallback<string> OnPickEndImage { get; set; }

    [Inject]
    private IServiceProvider Provider { get; set; } = null!;

    /// <summary>Stamps when a picture was confirmed.</summary>
    [Inject]
    private TimeProvider Time { get; set; } = null!;

    /// <summary>Runs the screen's script calls: the shortcut keys and the focus.</summary>
    [Inject]
    private VideoProducerScript Script { get; set; } = null!;

    /// <summary>Receives a failed save or a failed move.</summary>
    [Inject]
    private IErrorLogger Logger { get; set; } = null!;

    private int Number => KeyframeNeighbours.PositionOf(Storyboard, Keyframe).Number;

    /// <summary>
    /// A blank label falls back to the shot's position number. Otherwise the label is shown
    /// trimmed.
    /// </summary>
    private string Heading => string.IsNullOrWhiteSpace(_shot.Label)
        ? Number.ToString(CultureInfo.InvariantCulture)
        : _shot.Label.Trim();

    private bool HasTitle => !string.IsNullOrWhiteSpace(Keyframe.Title);

    private string TitleText =>
        $"Shot {Heading} · Scene {Keyframe.SceneNumber}" + (HasTitle ? " · " + Keyframe.Title.Trim() : "");

    /// <summary>Recomputed from the working draft and the media it points at.</summary>
    private KeyframeReadiness Readiness { get; set; } = null!;

    private void RefreshReadiness()
    {
        _draft = Draft();
        Readiness = KeyframeRequirements.Of(Storyboard, _draft, Media.MediaByID.Values);
    }

    /// <summary>The panel that is open. Resolved at each parameter change rather than at render time.</summary>
    private ShotSection _sectionShown;

    private ShotSection OpenSection => _sectionShown;

    private bool IsGenerated => Readiness.Making == KeyframeMaking.Generated;

    /// <summary>
    /// The start image counts only when the shot links one and the linked media is not missing.
    /// </summary>
    private bool HasStartImage => Keyframe.ImageMediaItemID.HasValue && Media.Image is { IsMissing: false };

    public static string KeyOf(ShotSection section) =>
        section switch
        {
            ShotSection.WhoAndWhere => "who",
            ShotSection.StartImage => "start",
            ShotSection.Clip => "clip",
            ShotSection.Story => "story",
            _ => "file",
        };

    private static string NameOf(ShotSection section) =>
        section switch
        {
            ShotSection.WhoAndWhere => "Who and where",
            ShotSection.StartImage => "Start image",
            ShotSection.Clip => "Output Shot",
            ShotSection.Story => "Story",
            _ => "File",
        };

    /// <summary>The editor's tabs, built from the panels' own states, each carrying its panel's mark.</summary>
    private IReadOnlyList<TabItem> SectionTabs =>
        [.. ShotSections.Of(Readiness).Select(state => new TabItem(
            KeyOf(state.Section),
            NameOf(state.Section),
            (builder) =>
            {
                builder.OpenComponent<MetMark>(194);
                builder.AddComponentParameter(195, "IsMet", state.IsMet);
                builder.CloseComponent();
            },
            TabMark.None,
            false))];

    protected override void OnParametersSet()
    {
        bool shotChanged = Keyframe._id != _boundID;
        if (shotChanged)
        {
            // Another shot: nothing of the last one's draft or its announcement outlives it.
            _boundID = Keyframe._id;
            CopyFromSaved();
            _moreOpen.Clear();
            _moveError = null;
        }
        else
        {
            // Same shot: Typing is told whether the fields still match what is saved, and it is
            // given the way to reload them from the saved shot.
            Typing.Reconcile(MatchesSaved(), CopyFromSaved);
        }

        RefreshReadiness();

        // The pick is seen as done only when the saved link differs from the one held when the
        // picker opened. Focus goes to the change button if an image is now shown, otherwise back
        // to the pick button.
        if (_isAwaitingImagePick && Keyframe.ImageMediaItemID != _imageAtPick)
        {
            _isAwaitingImagePick = false;
            _focusAfterRender = HasStartImage ? "vp-shot-image-change" : "vp-shot-image-pick";
        }

        if (_isAwaitingAssetPick && Keyframe.AssetMediaItemID != _assetAtPick)
        {
            _isAwaitingAssetPick = false;
            // A generated shot has a clip change button. Otherwise the file change button exists
            // only while the File panel is open, so focus goes to the File tab.
            _focusAfterRender = IsGenerated ? "vp-shot-clip-change"
                : OpenSection == ShotSection.File ? "vp-shot-file-change"
                : "vp-shot-tab-" + KeyOf(ShotSection.File);
        }

        if (_isAwaitingEndImagePick && Keyframe.EndImageMediaItemID != _endImageAtPick)
        {
            _isAwaitingEndImagePick = false;
            _focusAfterRender = "vp-shot-end-change";
        }

        (_previous, _next) = KeyframeNeighbours.Of(Storyboard, Keyframe);
        // True when the shown panel is not among the panels this shot now has, such as after its
        // making changed. That alone forces the panel to be resolved again.
        bool isShownSectionGone = ShotSections.Of(Readiness).All(state => state.Section != _sectionShown);
        if (shotChanged || Section != _seenSectionParameter || isShownSectionGone)
        {
            _seenSectionParameter = Section;

            // A move made here reaches the editor's caller.
            _isSectionReportDue = true;

            ShotSection opened = ShotSections.Resolve(Readiness, Section);
            // Re-opened only when the panel really moved or the shot changed, so the extra places
            // the user toggled on this panel stay as they are.
            if (opened != _sectionShown || shotChanged)
            {
                _sectionShown = opened;
                OpenMoreWhenItHoldsSomething(_sectionShown);
            }
        }

        if (OpenVersion != _seenOpenVersion)
        {
            _seenOpenVersion = OpenVersion;
            OpenMoreWhenItHoldsSomething(_sectionShown);
            // With FocusFirstMissing, focus goes to the control that mends the first gap. If
            // nothing is missing, or without it, focus goes to the shown tab.
            _focusAfterRender = FocusFirstMissing ? FocusForFirstMissing() : "vp-shot-tab-" + KeyOf(_sectionShown);
        }
    }

    private string? _focusAfterRender;

    private void CopyFromSaved()
    {
        _prompt = Keyframe.Prompt;
        _notes = Keyframe.Notes;
        _shot = ShotFields.Of(Keyframe);
        _story = StoryFields.Of(Keyframe);
        _settledTitle = null;
        // "0.##" shows at most two decimals with no trailing zeros: 3 shows as "3", 2.5 as "2.5"
        // and 1.25 as "1.25".
        _durationText = Keyframe.DurationSeconds.ToString("0.##", CultureInfo.InvariantCulture);

        Typing.Discard();
    }

    /// <summary>Whether the fields still match what is saved.</summary>
    private bool MatchesSaved()
    {
        // The title counts only once it is settled. Until then the typed fields never hold a title
        // of their own.
        if (_settledTitle != null && _settledTitle != Keyframe.Title)
        {
            return false;
        }

        if (_prompt != Keyframe.Prompt || _notes != Keyframe.Notes || _shot != ShotFields.Of(Keyframe)
            || _story != StoryFields.Of(Keyframe))
        {
            return false;
        }

        double? typed = TypedDuration();
        // A blank field, one that is not a number, or one under half a second never matches.
        // Differences under 1e-9 are taken as equal.
        return typed is { } seconds && Math.Abs(seconds - Keyframe.DurationSeconds) < 1e-9;
    }

    /// <summary>What the duration field reads as a number of seconds, or none while what is typed is not one.</summary>
    private static double? ParseSeconds(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ? seconds : null;

    private double? TypedDuration() =>
        ParseSeconds(_durationText) is { } seconds && seconds >= Seconds.Minimum
            ? Seconds.RoundToHalf(seconds) : null;

    /// <summary>The working copy of this Keyframe, built from what is shown, to be saved and processed as-is.</summary>
    private Keyframe Draft()
    {
        // Copy rather than mutate the committed shot.
        Keyframe draft = Keyframe.Copy();
        draft.Prompt = _prompt;
        draft.Notes = _notes;

        // A settled title wins over the saved one.
        if (_settledTitle != null)
        {
            draft.Title = _settledTitle;
        }

        _shot.ApplyTo(Storyboard, draft);
        _story.ApplyTo(draft);

        // The pending text in the duration field wins, so a save between keystrokes keeps what was typed.
        draft.DurationSeconds = TypedDuration() ?? Keyframe.DurationSeconds;
        return draft;
    }

    /// <summary>Opens the Who and where panel's extra places when the shot has no one on screen.</summary>
    private void OpenMoreWhenItHoldsSomething(ShotSection section)
    {
        if (section == ShotSection.WhoAndWhere && _shot.NoOneOnScreen)
        {
            _moreOpen.Add(section);
        }
    }

    private bool IsMoreOpen(ShotSection section) => _moreOpen.Contains(section);

    private void ToggleMore(ShotSection section)
    {
        if (!_moreOpen.Remove(section))
        {
            _moreOpen.Add(section);
        }
    }

    /// <summary>The control where the first thing still missing is mended.</summary>
    private string FocusForFirstMissing()
    {
        // With no panel requested, the first gap anywhere in the shot. With one requested, only a
        // gap inside the shown panel.
        KeyframeRequirement? missing = !Section.HasValue ? Readiness.FirstMissing : ShotSections.FirstMissingIn(Readiness, _sectionShown);
        return missing is null ? "vp-shot-tab-" + KeyOf(_sectionShown) : FocusFor(missing);
    }

    private string FocusFor(KeyframeRequirement missing)
    {
        switch (missing.Kind)
        {
            case KeyframeRequirementKind.CharacterLink or KeyframeRequirementKind.PropLink when missing.IsBrokenLink:
                // A broken link focuses the remove button of the first character row whose sheet
                // is the broken subject. When no row holds it, focus falls to the location field.
                return _shot.Characters.Select((link, index) => (link, index))
                    .Where(row => row.link.CharacterSheetID == missing.SubjectID)
                    .Select(row => (int?)row.index).FirstOrDefault() is { } characterIndex
                    ? ShotWhoAndWhere.RemoveCharacterID(characterIndex)
                    : "vp-shot-location";
            case KeyframeRequirementKind.CharacterLink or KeyframeRequirementKind.PropLink:
            case KeyframeRequirementKind.CharacterSelected or KeyframeRequirementKind.Location or KeyframeRequirementKind.LocationView:
                return "vp-shot-who-go";
            case KeyframeRequirementKind.WhoIsOnScreen:
                // Adding a character is offered only while someone can be on screen and the
                // storyboard has character sheets.
                if (!_shot.NoOneOnScreen && Storyboard.CharacterSheets.Count > 0)
                {
                    return "vp-shot-add-character";
                }

                // The "no one" control sits in the extra places, so they must be open before focus
                // can reach it.
                _moreOpen.Add(ShotSection.WhoAndWhere);
                return "vp-shot-no-one";
            case KeyframeRequirementKind.NoLocation:
                // Locations with an empty ID are not counted. With no real location and none
                // chosen, focus goes to the control that opens the locations.
                return !Storyboard.Locations.Any(location => location._id != Guid.Empty) && !_shot.LocationID.HasValue
                    ? "vp-shot-open-locations"
                    : "vp-shot-location";
            case KeyframeRequirementKind.BasePrompt:
                return "vp-shot-prompt";
            case KeyframeRequirementKind.StartImage:
                return "vp-shot-image-pick";
            case KeyframeRequirementKind.Settled:
                return "vp-shot-motion";
            case KeyframeRequirementKind.ClipExists:
                return "vp-shot-clip-link";
            case KeyframeRequirementKind.FileExists:
                return "vp-shot-file-link";
            default:
                return "vp-shot-narration";
        }
    }

    private async Task SelectSection(string key)
    {
        // An unknown key gives the enum's default value rather than no panel.
        ShotSection section = ShotSections.Of(Readiness).Select(state => state.Section)
            .FirstOrDefault(candidate => KeyOf(candidate) == key);
        await SectionChanged.InvokeAsync(section);
    }

    private void ShotTyped(ShotFields fields)
    {
        _shot = fields;
        ScheduleSave();
        RefreshReadiness();
    }

    private void StoryTyped(StoryFields fields)
    {
        _story = fields;
        ScheduleSave();
        RefreshReadiness();
    }

    private void PromptTyped(string text)
    {
        _prompt = text;
        ScheduleSave();
        RefreshReadiness();
    }

    private void NotesTyped(string text)
    {
        _notes = text;
        ScheduleSave();
        RefreshReadiness();
    }

    /// <summary>
    /// Only a length that reads as a number is saved; whatever is typed in between is held.
    /// </summary>
    private void DurationTyped(string text)
    {
        _durationText = text;

        // Mark writing before deciding whether what is typed counts, so even a blank field reaches the blur.
        Typing.MarkPending();

        if (TypedDuration().HasValue)
        {
            ScheduleSave();
        }

        RefreshReadiness();
    }

    /// <summary>When the length is taken out of the field it is settled: saved if it was a number, shown as that number.</summary>
    private async Task DurationBlurred()
    {
        if (ParseSeconds(_durationText) is { } typed)
        {
            // Shown as a number of half seconds, so one placed between two of them is set to the nearer and the field shows it.
            double seconds = Seconds.RoundToHalf(typed);
            _durationText = seconds.ToString("0.##", CultureInfo.InvariantCulture);

            // Announced only when rounding changed what was typed.
            if (Math.Abs(seconds - typed) > 1e-9)
            {
                _announcement = "Rounded to " + Seconds.Format(seconds) + ".";
            }

            // A length equal to the saved one sends no save.
            if (Math.Abs(seconds - Keyframe.DurationSeconds) > 1e-9)
            {
                ScheduleSave();
            }
        }
        else
        {
            // Anything that is not a number is thrown away and the saved length is shown again.
            _durationText = Keyframe.DurationSeconds.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Settled only when it matches what is saved.
        Typing.Settle(MatchesSaved());
        RefreshReadiness();
        await FlushEdits();
    }

    private void ScheduleSave() => Typing.Schedule(() => InvokeAsync(SendDraft));

    /// <summary>Hands the working copy to the host to be saved.</summary>
    private Task SendDraft() => OnChanged.InvokeAsync(Draft());

    /// <summary>Saves what is still waiting; nothing once the screen is gone.</summary>
    public Task FlushEdits() => _isDisposed ? Task.CompletedTask : Typing.FlushSettled(SettleTitle, () => InvokeAsync(SendDraft));

    /// <summary>Settles the title, recording what it was settled to. Says whether there was anything to change.</summary>
    private bool SettleTitle()
    {
        Keyframe draft = Draft();
        if (!KeyframeTitles.SettleTitle(draft))
        {
            return false;
        }

        _settledTitle = draft.Title;
        return true;
    }

    private async Task SceneChanged(string value)
    {
        // "new" is one past the highest scene: scenes 1 and 3 give 4, and no scenes give 2. An
        // unreadable value keeps the current scene and so returns below.
        int scene = value == "new" ? (Scenes.Count == 0 ? 1 : Scenes.Max()) + 1
            : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int chosen) ? chosen
            : Keyframe.SceneNumber;

        if (scene == Keyframe.SceneNumber)
        {
            // A pointless change must not send a save.
            return;
        }

        // Pending typing is sent first, then the draft with the new scene is committed.
        await FlushEdits();
        Keyframe draft = Draft();
        draft.SceneNumber = scene;
        await OnCommitNow.InvokeAsync(draft);
    }

    /// <summary>A change to the details that changes how the shot is made saves at once and asks for the panel that now
    /// leads.</summary>
    private async Task DetailsTyped(ShotFields fields)
    {
        KeyframeMaking previousMaking = Readiness.Making;
        ShotTyped(fields);

        // The making decides which panels exist. When it changes, the edit is flushed and the
        // panel that now leads is asked for: Who and where for a generated shot, File otherwise.
        if (Readiness.Making == previousMaking)
        {
            // Nothing the rest of the page hangs on changed, so nothing waits for this save.
            return;
        }

        await FlushEdits();
        await SectionChanged.InvokeAsync(Readiness.Making == KeyframeMaking.Generated
            ? ShotSection.WhoAndWhere : ShotSection.File);
    }

    private async Task CommitSectionCopy(Keyframe copy)
    {
        await FlushEdits();
        await OnCommitNow.InvokeAsync(copy);
    }

    /// <summary>Confirms the pictures as they are.</summary>
    private async Task ConfirmPicture()
    {
        // Copied from the draft of the last refresh, so unsaved typing is confirmed with the
        // pictures.
        Keyframe copy = _draft.Copy();

        // The picture change source is an optional service. Without one, the change is stamped as
        // made on the screen.
        IPictureChangeSource source = Provider.GetService(typeof(IPictureChangeSource)) as IPictureChangeSource
            ?? PictureChangeSource.Screen;

        // Committed only when Confirm reports a change.
        if (PictureStamps.Confirm(PictureStamps.Of(copy), source, Time.GetUtcNow()))
        {
            await CommitSectionCopy(copy);
        }
    }

    /// <summary>Moves focus to the start image panel's send button, or to its prompt when that cannot be pressed.</summary>
    private Task MakeNewPicture() => Script.Invoke("focusFirstIn", ["vp-shot-panel-" + KeyOf(ShotSection.StartImage),
        new[] { ".vp-send-button:not([disabled])", "#vp-shot-start-prompt" }]);

    private async Task PickImage(string openerID)
    {
        await FlushEdits();
        // Set after the flush and before the picker opens, so the comparison in OnParametersSet is
        // against the link as it stood when picking began.
        _isAwaitingImagePick = true;
        _imageAtPick = Keyframe.ImageMediaItemID;
        await OnPickImage.InvokeAsync(openerID);
    }

    private async Task ClearImage()
    {
        await FlushEdits();
        Keyframe draft = Draft();
        draft.ImageMediaItemID = null;
        await OnCommitNow.InvokeAsync(draft);
    }

    private async Task PickAsset(string openerID)
    {
        await FlushEdits();
        _isAwaitingAssetPick = true;
        _assetAtPick = Keyframe.AssetMediaItemID;
        await OnPickAsset.InvokeAsync(openerID);
    }

    private async Task ClearAsset()
    {
        await FlushEdits();
        Keyframe draft = Draft();
        draft.AssetMediaItemID = null;
        await OnCommitNow.InvokeAsync(draft);
    }

    /// <summary>Makes the start image the shot's linked file, says what happened and moves focus to the file tab.</summary>
    private async Task UseStartImageAsFile()
    {
        // Without the workspace handle the move cannot run, so nothing happens and nothing is
        // announced.
        if (Handle is null)
        {
            return;
        }

        await FlushEdits();
        _moveError = null;
        // Names the file in messages; "The start image" stands in when no image is attached.
        string file = Media.Image is { } attached ? MediaPaths.FileNameOf(attached.RelativePath) : "The start image";
        string shot = Keyframe.ShotName();
        try
        {
            // A Failed outcome leaves the error for the save status to explain. A thrown exception
            // is logged, and its message is shown here.
            if (await SuppliedStillMove.Run(Handle, Takes, [Keyframe._id]) == SuppliedStillMoveOutcome.Failed)
            {
                _moveError = file + " could not be made the file of shot " + shot + "; see the save status.";
                return;
            }
            _announcement = file + " is now the file of shot " + shot + ".";
            _focusAfterRender = "vp-shot-tab-" + KeyOf(ShotSection.File);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, $"Could not move shot {Number}'s start image to its linked file ({Keyframe._id}).", LogMetaData.None);
            _moveError = $"Could not make {file} the file of shot {shot}: {exception.Message}";
        }
    }

    private async Task PickEndImage(string openerID)
    {
        await FlushEdits();
        _isAwaitingEndImagePick = true;
        _endImageAtPick = Keyframe.EndImageMediaItemID;
        await OnPickEndImage.InvokeAsync(openerID);
    }

    private async Task ClearEndImage()
    {
        await FlushEdits();
        Keyframe draft = Draft();
        draft.EndImageMediaItemID = null;
        await OnCommitNow.InvokeAsync(draft);
    }

    private async Task GoToCharacter(Guid sheetID)
    {
        // Before leaving, so the character screen opens at what was typed rather than at what was last saved.
        await FlushEdits();
        await Navigation.OnGoToCharacter.InvokeAsync(sheetID);
    }

    private async Task GoToLocation(Guid locationID)
    {
        await FlushEdits();
        await Navigation.OnGoToLocation.InvokeAsync(locationID);
    }

    private async Task GoToLocationView(Guid viewID)
    {
        await FlushEdits();
        await Navigation.OnGoToLocationView.InvokeAsync(viewID);
    }

    /// <summary>Saves what is waiting before going where the callback leads.</summary>
    private async Task FlushThen(EventCallback callback)
    {
        await FlushEdits();
        await callback.InvokeAsync();
    }

    private async Task Back()
    {
        await FlushEdits();
        await Navigation.OnBack.InvokeAsync();
    }

    private async Task Previous()
    {
        if (_previous is not { } previous)
        {
            return;
        }

        await FlushEdits();
        await Navigation.OnPrevious.InvokeAsync(previous._id);
    }

    private async Task Next()
    {
        if (_next is not { } next)
        {
            return;
        }

        await FlushEdits();
        await Navigation.OnNext.InvokeAsync(next._id);
    }

    /// <summary>
    /// The keys a shot is changed with: moving to the previous or next shot, and going back.
    /// </summary>
    [JSInvokable]
    public Task OnShotKey(string action) => InvokeAsync(() => action switch
    {
        "previous" => Previous(),
        "next" => Next(),
        "back" => Back(),

        // Any other action does nothing.
        _ => Task.CompletedTask,
    });

    private static RenderFragment ChevronLeft => (builder) =>
    {
        builder.AddMarkupContent(196, "<svg class=\"vp-shot-chevron\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 12 12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M7.5 2L3.5 6l4 4\"></path></svg>");
    };

    private static RenderFragment ChevronRight => (builder) =>
    {
        builder.AddMarkupContent(197, "<svg class=\"vp-shot-chevron\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 12 12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4.5 2l4 4-4 4\"></path></svg>");
    };

    /// <summary>Registers the shortcut keys on the first render, reports a panel moved here, and moves focus where it was
    /// asked.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // One reference for the screen's life, handed to the key script and disposed in
            // DisposeAsync.
            _selfReference = DotNetObjectReference.Create(this);
            await Script.Invoke("shotKeysRegister", ScreenID, _selfReference);
        }

        if (_isSectionReportDue)
        {
            _isSectionReportDue = false;

            // A panel the caller already holds is not reported again.
            if (Section != _sectionShown)
            {
                await SectionChanged.InvokeAsync(_sectionShown);
            }
        }

        if (_focusAfterRender is not { } focusTarget)
        {
            return;
        }

        // Cleared before the script call, so a render during the await does not move focus a
        // second time.
        _focusAfterRender = null;
        await Script.Invoke("focusElement", focusTarget);
    }

    /// <summary>Disposed after the screen left the markup.</summary>
    public async ValueTask DisposeAsync()
    {
        // Set first, so any FlushEdits that runs during or after disposal sends nothing.
        _isDisposed = true;
        // Uses the field and not Typing, so disposal never creates a TypedDraft just to dispose
        // it.
        _typingOrNull?.Dispose();
        // The keys are unregistered before the reference is disposed, so the script stops calling
        // into the screen before its reference goes away.
        await Script.Invoke("shotKeysUnregister", ScreenID);

        _selfReference?.Dispose();
    }
}
