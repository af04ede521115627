using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Characters;
using TELTATRO.VideoProducerContext.Blick.Components.Locations;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.VideoProducerContext.Blick.Workspace
{
    public partial class StoryboardWorkspace : ComponentBase, IAsyncDisposable
    {
        /// <summary>The shot card's component, while a shot is open.</summary>
        private ShotScreen? _shotScreen;

        /// <summary>The keyframe open in the shot card; null on the board grid.</summary>
        private Guid? _openShotID;

        /// <summary>The section the shot was opened on, if any.</summary>
        private ShotSection? _openShotSection;

        /// <summary>Bumped each time a shot opens anew, so the card resets from the keyframe.</summary>
        private int _openShotVersion;

        /// <summary>True when the shot card should start on what the shot is missing.</summary>
        private bool _isShotFocusOnMissing;

        /// <summary>The open shot's number as the board shows it.</summary>
        private int _openShotNumber;

        /// <summary>Where the eye goes back to on the board when that shot closes.</summary>
        private Guid? _railFocusOnOpenShot;

        /// <summary>The tab the shot card came from; null when the shot wasn't opened from a tab.</summary>
        private ShotReturn? _openShotReturn;

        /// <summary>The ID of the notice about shots whose start image is a supplied still.</summary>
        public const string SuppliedStillsNoticeID = "vp-supplied-stills-notice";

        /// <summary>The ID of the notice's button that moves those start images to their shots' files.</summary>
        public const string SuppliedStillsMoveID = "vp-supplied-stills-move";

        /// <summary>The class on the row of a shot card whose picture shows a problem.</summary>
        public const string PictureProblemRowClass = "vp-picture-problem";

        /// <summary>The class on the problem's button that puts the card back on its own file.</summary>
        public const string PictureProblemUseFileClass = "vp-picture-problem-use-file";

        /// <summary>The class on the problem's button that puts the card on the file it picks.</summary>
        public const string PictureProblemUseMatchClass = "vp-picture-problem-use";

        /// <summary>The class on the problem's button that puts the card on another file in the project.</summary>
        public const string PictureProblemFindClass = "vp-picture-problem-find";

        /// <summary>True while asking to confirm moving the supplied stills.</summary>
        private bool _isConfirmingStillMove;

        /// <summary>The picture problem a file pick is open for.</summary>
        private ShotPictureProblem? _relinkPick;

        /// <summary>The run that retries the pictures the storyboard uses but has no file for.</summary>
        private CardPictureRun? _cardPictures;

        /// <summary>The Storyboard tab's key.</summary>
        public const string StoryboardTabKey = "storyboard";

        /// <summary>The Story tab's key.</summary>
        public const string StoryTabKey = "story";

        /// <summary>The Script tab's key.</summary>
        public const string ScriptTabKey = "script";

        /// <summary>The Characters tab's key.</summary>
        public const string CharactersTabKey = "characters";

        /// <summary>The Locations tab's key.</summary>
        public const string LocationsTabKey = "locations";

        /// <summary>The Props tab's key.</summary>
        public const string PropsTabKey = "props";

        /// <summary>The Base prompt tab's key.</summary>
        public const string BasePromptTabKey = "base-prompt";

        /// <summary>The pane's label when there's only one chat.</summary>
        public const string DefaultChatPaneLabel = "Chat";

        /// <summary>What the pane says when chat is not set up.</summary>
        public const string ChatNotSetUpText = "Chat is not set up in this app.";

        /// <summary>The suffix the title gets while a reply is coming.</summary>
        public const string ReplyingSuffix = " (replying…)";

        /// <summary>Whether the media pane was collapsed when last seen.</summary>
        private bool? _seenMediaCollapsed;

        /// <summary>Whether the chat pane was collapsed when last seen.</summary>
        private bool? _seenChatCollapsed;

        /// <summary>The media pane's width when last seen.</summary>
        private int? _seenMediaWidth;

        /// <summary>The chat pane's width when last seen.</summary>
        private int? _seenChatWidth;

        /// <summary>The media pick in progress.</summary>
        private MediaPickFlow _pick = default!;

        /// <summary>The storyboard shown; null until it has loaded.</summary>
        private Storyboard? _storyboard;

        /// <summary>The save loop of the storyboard shown.</summary>
        private StoryboardSaveLoop? _loop;

        /// <summary>The ID of the storyboard last loaded.</summary>
        private Guid? _loadedID;

        /// <summary>Bumped on each load, so a stale load can tell it was overtaken.</summary>
        private int _loadVersion;

        /// <summary>True when the storyboard asked for doesn't exist.</summary>
        private bool _isNotFound;

        /// <summary>Why the storyboard could not be loaded, if it could not.</summary>
        private string? _loadError;

        /// <summary>The selected-tab parameter as last seen.</summary>
        private string? _lastSelectedTabParameter;

        /// <summary>The message shown in the workspace's callout, if any.</summary>
        private string? _callout;

        /// <summary>True while a tab switch is held back.</summary>
        private bool _isSwitchBlocked;

        /// <summary>The answer to the question about leaving, while it is asked.</summary>
        private TaskCompletionSource<bool>? _leaveAnswer;

        /// <summary>True while the storyboard is busy.</summary>
        private bool _isStoryboardBusy;

        /// <summary>The board's rail, while it is shown.</summary>
        private StoryboardRail? _rail;

        /// <summary>The script editor, while it is shown.</summary>
        private ScriptEditor? _script;

        /// <summary>The ID of the control that opened the asset pick.</summary>
        private string? _assetOpenerID;

        /// <summary>The ID of the element that takes focus after the next render.</summary>
        private string? _focusAfterRenderID;

        /// <summary>The item the asset pick is open for.</summary>
        private Guid? _assetPickID;

        /// <summary>The workspace's root element.</summary>
        private ElementReference _workspace;

        /// <summary>The media pool, while it is shown.</summary>
        private MediaPool? _mediaPool;

        /// <summary>The ID of the element drags are rooted in.</summary>
        private string? _dragRootID;

        /// <summary>The reference script calls come back through.</summary>
        private DotNetObjectReference<StoryboardWorkspace>? _selfReference;

        /// <summary>The workspace's handle, as helpers take it.</summary>
        private StoryboardWorkspaceHandle _handle = default!;

        /// <summary>True once the chat has been reported busy.</summary>
        private bool _isChatBusyReported;

        /// <summary>The refusal shown last.</summary>
        private string? _shownRefusal;

        /// <summary>The open keyframe's row, read from the page's board, or nothing when no shot is open.</summary>
        private Keyframe? OpenShot => _openShotID is { } id
            ? _storyboard?.Keyframes.FirstOrDefault(keyframe => keyframe._id == id)
            : null;

        /// <summary>The open shot's quick prompts on the Storyboard tab, or empty with no shot open.</summary>
        private IEnumerable<string> OpenShotQuickPrompts(string key) => key == StoryboardTabKey && OpenShot is { } keyframe
            ? PresentationQuickPrompts.ForShot(_storyboard, keyframe, _mediaByID.Values)
            : [];

        /// <summary>The supplied still a shot ends on, or nothing when the shot has none.</summary>
        private MediaItem? EndImageOf(Keyframe keyframe) => MediaOf(KeyframeEndImage.Of(_storyboard, keyframe));

        /// <summary>A shot's supplied stills as the card and the zoom overlay take them, from the page's pictures.</summary>
        private ShotMedia ShotMediaOf(Keyframe keyframe) => new(_mediaByID, MediaOf(keyframe.ImageMediaItemID), EndImageOf(keyframe), MediaOf(keyframe.AssetMediaItemID));

        /// <summary>The shot card's callbacks into the workspace, so the card stays transplantable.</summary>
        private ShotNavigation ShotNavigationCallbacks() => new(
            OnBack: EventCallback.Factory.Create(this, Back),
            OnNext: EventCallback.Factory.Create<Guid>(this, WalkToShot),
            OnPrevious: EventCallback.Factory.Create<Guid>(this, WalkToShot),
            OnGoToCharacter: EventCallback.Factory.Create<Guid>(this, GoToCharacter),
            OnGoToLocation: EventCallback.Factory.Create<Guid>(this, GoToLocation),
            OnGoToCharacters: EventCallback.Factory.Create(this, () => ShowTab(CharactersTabKey)),
            OnGoToLocations: EventCallback.Factory.Create(this, () => ShowTab(LocationsTabKey)),
            OnReveal: RevealCallback,
            OnGoToLocationView: EventCallback.Factory.Create<Guid>(this, GoToLocationView),
            OnGoToBasePrompt: EventCallback.Factory.Create(this, GoToBasePrompt),
            OnGoToProps: EventCallback.Factory.Create(this, () => ShowTab(PropsTabKey)));

        /// <summary>The story line of the scene a shot falls in, or the main line when the shot's scene isn't among the storyboard's scenes.</summary>
        private StoryLine SceneLineOf(Keyframe keyframe) =>
            SceneRecords.Find(_storyboard, keyframe.SceneNumber)?.StoryLine ?? StoryLine.Main;

        /// <summary>Opens the shot card on a keyframe, on the given section, coming from the given tab.</summary>
        public Task ShowShot(Guid keyframeID, ShotSection? section, ShotReturn? returnTo = null) => ShowShot(keyframeID, section, section.HasValue, returnTo);

        /// <summary>Opens the shot card on a keyframe of the storyboard shown, switching to the Storyboard tab.</summary>
        private async Task ShowShot(Guid keyframeID, ShotSection? section, bool isFocusOnMissing, ShotReturn? returnTo)
        {
            // Before the storyboard has loaded there is no shot to open, and nothing is said.
            if (_storyboard == null)
            {
                return;
            }

            Keyframe? keyframe = _storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == keyframeID);

            // A shot deleted since the link was made gets a message instead of an empty card.
            if (keyframe == null)
            {
                await ShowMissingRecord("That shot is no longer in this storyboard.");

                return;
            }

            // Typed edits are flushed while the view they were made in is still current, before
            // the card replaces it.
            await FlushTypedEdits();

            // The rail is not shown while a card is open, so its reference is dropped.
            _rail = null;
            _openShotID = keyframeID;
            _openShotNumber = KeyframeNeighbours.PositionOf(_storyboard, keyframe).Number;
            _openShotSection = section;
            // The version bump lets the card reset from the keyframe even when the same shot is
            // opened again, where the ID alone would not change.
            _openShotVersion++;
            // From the public ShowShot this is true exactly when a section is given. From a board
            // card, the card decides.
            _isShotFocusOnMissing = isFocusOnMissing;
            _openShotReturn = returnTo;

            // The shot's fields are set before the tab switch, so the Storyboard tab first renders
            // with the card already open.
            if (_tab != StoryboardTabKey)
            {
                await SelectTab(StoryboardTabKey);
            }

            // The work pane is picked for the narrow layout, so the card is what shows there too.
            _layout.NarrowPane = "work";

            // ShowShot is public and can be called from another tab or component, outside this
            // component's own events, so the render is asked for here.
            StateHasChanged();
        }

        /// <summary>Opens the shot card from a card on the board.</summary>
        private Task OpenShotFromCard((Guid KeyframeID, bool IsFocusOnMissing) open) => ShowShot(open.KeyframeID, null, open.IsFocusOnMissing, null);

        /// <summary>Walks the open shot card to another keyframe on the board, keeping where the card came from.</summary>
        private void WalkToShot(Guid keyframeID)
        {
            // Unlike ShowShot, an unknown keyframe here is ignored without a message.
            Keyframe? keyframe = _storyboard?.Keyframes.FirstOrDefault(keyframe => keyframe._id == keyframeID);

            if (keyframe == null)
            {
                return;
            }

            // The return and section are kept, so Back still goes to the tab the card was first
            // opened from. No StateHasChanged call is needed here: this runs through an
            // EventCallback, which re-renders this component after the handler.
            _openShotID = keyframeID;
            _openShotNumber = KeyframeNeighbours.PositionOf(_storyboard, keyframe).Number;
            _openShotVersion++;
            // A walked-to shot doesn't start on what it is missing.
            _isShotFocusOnMissing = false;
        }

        /// <summary>The tab showing now as a shot's way back; on the Storyboard tab, the open shot's own return, or null with no shot open.</summary>
        private ShotReturn? ReturnToShowingTab()
        {
            // On the Storyboard tab the open shot's return is passed on, so a shot opened from a
            // shot card still leads back to the original tab. On the board grid there is nowhere
            // else to come back to.
            if (_tab == StoryboardTabKey)
            {
                return _openShotID is not null ? _openShotReturn : null;
            }

            // A tab missing from the tab bar gives no way back.
            var tab = _tabItems.FirstOrDefault(tab => tab.Key == _tab);

            return tab == null ? null : new ShotReturn(tab.Key, tab.Label);
        }

        /// <summary>Where the crumb goes, as the tab bar names it - Storyboard when there's nowhere else to come back to.</summary>
        private string BackLabel => _openShotReturn?.Label ?? "Storyboard";

        /// <summary>The tab the crumb shows, which is that tab's own address.</summary>
        private string BackToKey => _openShotReturn?.TabKey ?? StoryboardTabKey;

        /// <summary>Closes the open shot and returns to wherever it came from.</summary>
        private async Task Back()
        {
            // Captured before CloseShot clears it.
            ShotReturn? returnTo = _openShotReturn;

            CloseShot();

            // With no return, or with a tab no longer in the bar, the board shows with the rail
            // focused on the closed shot.
            if (returnTo == null || _tabItems.All(tab => tab.Key != returnTo.TabKey))
            {
                return;
            }

            // The view is leaving the Storyboard tab, so the rail has nothing to focus on when it
            // next shows.
            _railFocusOnOpenShot = null;

            await ShowTab(returnTo.TabKey);
        }

        /// <summary>Closes the open shot, handing it back to the board's rail as the place to focus.</summary>
        private void CloseShot()
        {
            // The closed shot becomes the rail's focus, so the eye lands back on its card.
            _railFocusOnOpenShot = _openShotID;
            _openShotID = null;
            _openShotReturn = null;
            // The card's component goes with the shot.
            _shotScreen = null;
        }

        /// <summary>Opens the media pick for a keyframe's start image.</summary>
        private void PickShotImage(Guid keyframeID, string openerID) => _pick.Open(new ImageTarget(DragDropKind.SetKeyframeImage, keyframeID), openerID);

        /// <summary>Opens the media pick for a keyframe's end image.</summary>
        private void PickShotEndImage(Guid keyframeID, string openerID) => _pick.Open(new ImageTarget(DragDropKind.SetKeyframeEndImage, keyframeID), openerID);

        /// <summary>A keyframe's start image as the storyboard holds it, or null when there is none.</summary>
        private Guid? StartImageOf(Guid keyframeID) => _storyboard?.Keyframes.FirstOrDefault(keyframe => keyframe._id == keyframeID)?.ImageMediaItemID;

        /// <summary>Announces a shot's new start image when the card shows another picture over it.</summary>
        /// <remarks>
        /// Only a change the card doesn't show is announced: with another picture shown on top, the new start image would otherwise go unnoticed.
        /// </remarks>
        private void AnnounceStartImageUnderClip(Guid keyframeID, Guid? imageBefore)
        {
            Keyframe? keyframe = _storyboard?.Keyframes.FirstOrDefault(keyframe => keyframe._id == keyframeID);

            // An unchanged start image needs no announcement.
            if (keyframe == null || keyframe.ImageMediaItemID == imageBefore)
            {
                return;
            }

            // Nothing is said when the card already shows the start image, or when the start image
            // has no known media item to name.
            if (KeyframeCardPicture.ShownOn(keyframe, _mediaByID) == keyframe.ImageMediaItemID || MediaOf(keyframe.ImageMediaItemID) is not { } picture)
            {
                return;
            }

            // The message reads, for example, "dusk.png is now the start image of shot 4.", using
            // the number the board shows.
            _announcement = $"{MediaPaths.FileNameOf(picture.RelativePath)} is now the start image of shot {KeyframeNeighbours.PositionOf(_storyboard, keyframe).Number}.";
        }

        /// <summary>The media take commands, injected.</summary>
        [Inject]
        private IMediaTakeCommands Takes { get; set; } = default!;

        /// <summary>The media item commands - moving references and forgetting a stray file.</summary>
        [Inject]
        private IMediaItemCommands MediaCommands { get; set; } = default!;

        /// <summary>Every shot in the open storyboard whose card can't show a picture it holds - a missing file, or a still that is not its own.</summary>
        private IReadOnlyList<ShotPictureProblem> PictureProblems() => _storyboard is not null ? ShotPictureProblems.Of(_storyboard, _mediaByID) : [];

        /// <summary>Every shot in this storyboard whose start image is still a supplied still.</summary>
        private IReadOnlyList<Keyframe> SuppliedStillCandidates() =>
            [.. PictureProblems().Where(problem => problem.Kind == ShotPictureProblemKind.SuppliedStill).Select(problem => problem.Card)];

        /// <summary>What names one shot for a person reading about it out loud.</summary>
        private static string ShotWords(Keyframe card) =>
            "Shot " + card.ShotName() + (string.IsNullOrWhiteSpace(card.Title) ? "" : " · " + card.Title.Trim());

        /// <summary>What a warning about pictures with missing files says first.</summary>
        private static string PictureProblemsHeadline(IReadOnlyList<ShotPictureProblem> problems)
        {
            // A shot can appear more than once, for instance with both its start and end picture
            // missing, so shots are counted by ID. Three problems on two shots read "2 shots in
            // this storyboard can't show their picture."
            var cards = problems.Select(problem => problem.Card).DistinctBy(card => card._id).ToList();

            return cards.Count == 1 ? "Shot \"" + cards[0].ShotName() + "\" can't show its picture." : $"{cards.Count} shots in this storyboard can't show their picture.";
        }

        /// <summary>Moves one supplied-file picture to its shot's file.</summary>
        private Task MoveOneStill(Keyframe card)
        {
            // The name is read before the move, so the message still names the supplied still
            // rather than whatever the start image becomes.
            var file = StillFileName(card);

            return MoveStills([card], () => file + " is now the file of shot " + card.ShotName() + ".");
        }

        /// <summary>The name of the picture a shot's start image shows.</summary>
        private string StillFileName(Keyframe card) => MediaPaths.FileNameOf(MediaOf(card.ImageMediaItemID)?.RelativePath ?? "");

        /// <summary>Moves a list of supplied-file pictures to their shots' files, saving on its own.</summary>
        private Task MoveSuppliedStills(IReadOnlyList<Keyframe> stills) => MoveStills(stills,
            () => $"{stills.Count} start images are now their shots' files: {string.Join(", ", stills.Select(card => "shot " + card.ShotName()))}.");

        private async Task MoveStills(IReadOnlyList<Keyframe> stills, Func<string> done)
        {
            // An earlier callout is cleared so it doesn't stand next to this result.
            _callout = null;

            try
            {
                var moved = await SuppliedStillMove.Run(_handle, Takes, stills.Select(card => card._id));

                // Fewer moves than shots is a partial failure. With one shot nothing changed;
                // otherwise the callout reads, for example, "Moved 2 of 3 start images".
                if (moved < stills.Count)
                {
                    _callout = stills.Count == 1
                        ? $"Could not use {StillFileName(stills[0])} as the file of shot {stills[0].ShotName()}; nothing was changed."
                        : $"Moved {moved} of {stills.Count} start images; the rest could not be saved.";
                }
                else
                {
                    // The caller's message is built only after every shot has moved.
                    _announcement = done();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged in full, and only its message goes to the callout.
                Logger.AddToErrorLog(ex, "Could not move supplied-file shots' start images to their linked files.");

                _callout = "Could not move the start images: " + ex.Message;
            }
            finally
            {
                // The confirmation closes whatever the outcome.
                _isConfirmingStillMove = false;

                // The run, when there is one, is asked to look again, so the cards catch up with
                // the moved files.
                _cardPictures?.Request();
            }
        }

        /// <summary>Puts the shot on the file the file pick chose, then catches the page up.</summary>
        private async Task Relink(ShotPictureProblem problem, MediaItem replacement)
        {
            // An earlier callout is cleared so it doesn't stand next to this result.
            _callout = null;

            if (replacement.Kind != problem.Picture.Kind || replacement._id == problem.Picture._id)
            {
                // The panel takes any file; only a file of the picture's own kind can be the
                // one this shot shows, and the picture itself is not a replacement for itself.
                _callout = _announcement = MediaPaths.FileNameOf(replacement.RelativePath) + " is not the same kind of file as "
                    + MediaPaths.FileNameOf(problem.Picture.RelativePath) + ", so it cannot take its place.";

                return;
            }

            try
            {
                // Edits typed so far are flushed before the stored references change underneath
                // the page.
                await FlushTypedEdits();

                await MediaCommands.MoveReferences(problem.Picture._id, replacement._id);

                // MoveReferences changes the store rather than the page's storyboard, so the page
                // follows that change from outside.
                await FollowOutsideChange();

                // The announcement gives the file's path in the project, while the errors give
                // only its name.
                _announcement = $"Shot {problem.Card.ShotName()} now uses {replacement.RelativePath}.";
            }
            catch (Exception ex)
            {
                Logger.AddToErrorLog(ex, $"Could not relink media item {problem.Picture._id} to {replacement._id}.");

                _callout = $"Could not use {MediaPaths.FileNameOf(replacement.RelativePath)} for shot {problem.Card.ShotName()}: {ex.Message}";
            }
        }

        /// <summary>Puts the shot with the warning on the file that was picked.</summary>
        private async Task RelinkPicked(IReadOnlyList<FileEntry> files)
        {
            var problem = _relinkPick;
            // The pending problem is cleared first, so a cancelled or empty pick leaves none
            // behind.
            _relinkPick = null;

            // An empty file list, as from a cancelled pick, changes nothing.
            if (problem == null || files.Count == 0)
            {
                return;
            }

            // Only the first picked file is used.
            var picked = await _pick.PickedItem(files[0]);

            // A pick with no media item leaves the shot as it was.
            if (picked != null)
            {
                await Relink(problem, picked);
            }
        }

        /// <summary>Retries the pictures a storyboard has no file for, injected.</summary>
        [Inject]
        private CardPictureTaker CardPictures { get; set; } = default!;

        /// <summary>Starts retrying the pictures a storyboard uses but has no file for.</summary>
        private void StartCardPictures(Storyboard storyboard, StoryboardSaveLoop loop)
        {
            // The earlier run is disposed first, so only one run retries at a time.
            _cardPictures?.Dispose();
            // The host reads _mediaByID through a lambda, so the run sees the page's current
            // pictures even after the field is replaced. Re-renders go through InvokeAsync because
            // the run may call back from outside the renderer's context.
            _cardPictures = new CardPictureRun(storyboard, loop, CardPictures, new CardPictureHost(() => _mediaByID, FindMedia, Remember, () => InvokeAsync(StateHasChanged)), Logger);
        }

        /// <summary>Stops retrying, when the storyboard goes or is replaced.</summary>
        private void StopCardPictures()
        {
            _cardPictures?.Dispose();
            // Nulled so the ?. calls, such as the Request after a still move, do nothing once
            // stopped.
            _cardPictures = null;
        }
    }
}
