/*
 * Exercises StoryboardRail by rebuilding around it the wiring the storyboard workspace uses.
 * OpenStoryboardTab saves the seeded storyboard, then builds a save loop, a card-picture run and a
 * media pick flow over it, wraps them in a StoryboardWorkspaceHandle and renders the private
 * StoryboardTab component. That component passes this class's fields into the rail as parameters
 * and routes each rail callback to a handler here. Handlers write through the save loop, catch
 * failures into _callout, toggle _isBusy around moves, adds and removes, and ask the card-picture
 * run to refresh after keyframe updates. Tests then act on the markup and check the stored
 * storyboard, focus and scroll calls made through JS interop, announcements and the shots the
 * workspace was asked to open. Keyframes must be seeded with AddShot before OpenStoryboardTab,
 * since only that method saves them.
 */
using System.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Storyboard tab's jobs, through the rail as the workspace draws it: over a storyboard open
/// in a save loop, its adds, moves, removes and edits going through that loop as the workspace's
/// own handlers send them, its picks assigned by the workspace's pick flow (a video asking first
/// whether to use its first frame), the card pictures taken by a card-picture run, inside a handle
/// wired as the workspace wires its own. Events are awaited, since the save loop and the typing
/// delay leave work queued behind them.
/// </summary>
public sealed class StoryboardRailTests : WorkspaceHarness
{
    /// <summary>
    /// Handed to the pick flow when it is built; the tests never read it directly.
    /// </summary>
    private readonly CurrentCardTracker _cards = new();

    /// <summary>The shots the workspace was asked to open: which, on what section, and whether on what it still needs.</summary>
    private readonly List<(Guid KeyframeID, ShotSection? Section, bool OnMissing)> _shotsShown = [];

    /// <summary>
    /// The save loop, run, pick flow, handle, rendered tab and rail are created in
    /// OpenStoryboardTab. Each is null until then, and the rail until the first render captures it.
    /// </summary>
    private StoryboardSaveLoop? _loop;
    private MediaPickFlow? _pick;
    private CardPictureRun? _cardPictures;
    private StoryboardWorkspaceHandle? _handle;
    private IRenderedComponent<StoryboardTab>? _cut;
    private StoryboardRail? _rail;

    /// <summary>The workspace's media map, replaced whole as the workspace replaces it.</summary>
    private IReadOnlyDictionary<Guid, MediaItem> _mediaByID = new Dictionary<Guid, MediaItem>();

    /// <summary>The media items selected in the media pool.</summary>
    private IReadOnlyList<MediaItem> _selected = [];

    /// <summary>
    /// Passed to the rail as IsBusy; BusyStoryboardWrite sets it for the length of each move, add
    /// and remove.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set by the pick flow's CalloutChanged event and by failed writes. Tests assert it is null to
    /// show that no write failed.
    /// </summary>
    private string? _callout;
    /// <summary>
    /// Set by the pick flow's Announced event and by AddSelectionToStoryboard, and read by tests as
    /// the last announcement.
    /// </summary>
    private string? _announcement;

    /// <summary>
    /// Saves the storyboard as it stands and opens it as the workspace loads one: a save loop, a
    /// card-picture run and a pick flow over it, its media read, then the rail inside the handle.
    /// </summary>
    private async Task<IRenderedComponent<StoryboardTab>> OpenStoryboardTab()
    {
        // Saves the storyboard first, so keyframes added through AddShot are stored before the
        // loop and the rail read it.
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), null, Time);
        // The run's host gets the media map, a lookup, a way to record new media items and a
        // callback that re-renders the tab on its dispatcher. The callback reads _cut only when it
        // is called, not when the host is built.
        _cardPictures = new CardPictureRun(Storyboard, _loop, Service<CardPictureTaker>(),
            new CardPictureHost(() => _mediaByID, FindMedia, Remember, () => _cut!.InvokeAsync(() => _cut.Render())),
            Service<IErrorLogger>());
        _pick = new MediaPickFlow(Service<IMediaItemQueries>(), Service<IMediaStyleStampCommands>(),
            Service<IMediaOverlayReconciler>(), Service<IFirstFrameImageWriter>(), Service<IErrorLogger>(), _cards);
        // The pick flow reports through events; these lines route its callout, announcements,
        // newly used media items and stamping reloads into this class's state.
        _pick.CalloutChanged += text => _callout = text;
        _pick.Announced += text => _announcement = text;
        _pick.ItemUsed += Remember;
        _pick.Stamped += ReloadMedia;
        // Attach ties the flow to this storyboard and save loop, so picked images are written
        // through the same loop as every other edit.
        _pick.Attach(Storyboard, _loop);
        _handle = new StoryboardWorkspaceHandle(new StoryboardWorkspacePaths(
            Storyboard: () => Storyboard,
            MediaByID: () => _mediaByID,
            UpdateKeyframe: async keyframe =>
            {
                // A keyframe update from the handle is written through the loop and then asks the
                // card-picture run to refresh, as UpdateKeyframe below does for rail edits.
                await _loop.WriteKeyframe(keyframe);
                _cardPictures.Request();
            },
            ChangeAndSave: change => _loop.ChangeAndSave(change),
            ShowTab: _ => Task.CompletedTask,
            CanReveal: () => false,
            Reveal: _ => Task.CompletedTask,
            ReloadMedia: ReloadMedia,
            ReadAgain: () => Task.CompletedTask,
            ShowShot: (keyframeID, section, _) => ShowShot(keyframeID, section, section.HasValue),
            ShowShotForReview: (keyframeID, section, _) => ShowShot(keyframeID, section, false),
            ShowCharacter: _ => Task.CompletedTask,
            ShowLocation: _ => Task.CompletedTask,
            ReturnToShowingTab: () => null!,
            WhenLoaded: () => Task.CompletedTask,
            ShowChat: () => { }));
        // The media map starts from the harness's Media. It is set here, after the handle is
        // built, and before the first card-picture request and the render that read it.
        _mediaByID = Media;
        _cardPictures.Request();
        // The handle is cascaded to the rail and this class is passed as Workspace, so
        // StoryboardTab reads its parameters straight from these fields on every render.
        _cut = Render<StoryboardTab>(p => p.AddCascadingValue(_handle).Add(x => x.Workspace, this));
        return _cut;
    }

    // ── the workspace's handlers, as StoryboardWorkspace wires them to the rail ──

    private void Remember(MediaItem item) =>
        _mediaByID = new Dictionary<Guid, MediaItem>(_mediaByID) { [item._id] = item };

    /// <summary>
    /// Rebuilds the whole map from the media rows under the storyboard's bin folder, keyed by media
    /// ID; ToDictionary throws if two rows share an ID.
    /// </summary>
    private async Task ReloadMedia() =>
        _mediaByID = (await Service<IMediaItemQueries>().UnderFolder(Storyboard.BinFolder)).ToDictionary(row => row._id);

    /// <summary>
    /// Answers from the current map when it can and asks the media queries only for IDs the map
    /// does not hold; the result is null when neither has the item.
    /// </summary>
    private async Task<MediaItem?> FindMedia(Guid id) =>
        _mediaByID.TryGetValue(id, out var known) ? known : await Service<IMediaItemQueries>().ByID(id);

    private Task ShowShot(Guid keyframeID, ShotSection? section, bool onMissing)
    {
        // Only records the request, in order, so tests can compare the exact list of shots,
        // sections and onMissing flags.
        _shotsShown.Add((keyframeID, section, onMissing));
        return Task.CompletedTask;
    }

    /// <summary>
    /// A card opens its shot with no section, passing on only whether to focus on what the shot
    /// still needs.
    /// </summary>
    private Task OpenShotFromCard((Guid KeyframeID, bool IsFocusOnMissing) open) =>
        ShowShot(open.KeyframeID, null, open.IsFocusOnMissing);

    private async Task StoryboardWrite(Func<StoryboardSaveLoop, Task> write, string failure)
    {
        // Clears any earlier callout before the write, so a callout left afterwards always belongs
        // to this write.
        _callout = null;
        try
        {
            await write(_loop!);
        }
        catch (Exception exception)
        {
            // A failure is turned into a callout of the form "<failure>: <exception message>"
            // instead of propagating, so a failed write does not throw out of the rail's event
            // callback.
            _callout = failure + ": " + exception.Message;
        }
    }

    private async Task BusyStoryboardWrite(Func<StoryboardSaveLoop, Task> write, string failure)
    {
        _isBusy = true;
        try
        {
            // Yielding finishes the handler's synchronous part with _isBusy true, so the component
            // can render the busy state before the write runs.
            await Task.Yield();
            await StoryboardWrite(write, failure);
        }
        finally
        {
            // The finally block clears the busy flag whether the write succeeded or its failure
            // was caught.
            _isBusy = false;
        }
    }

    private async Task UpdateKeyframe(Keyframe keyframe)
    {
        await StoryboardWrite(loop => loop.WriteKeyframe(keyframe), "Could not save the keyframe");
        // After each keyframe write the card-picture run is asked to refresh, since a changed
        // image or clip can change the card's picture.
        _cardPictures?.Request();
    }

    private Task MoveKeyframe((Guid KeyframeID, int To) move) =>
        BusyStoryboardWrite(loop => loop.MoveKeyframe(move.KeyframeID, move.To), "Could not move the keyframe");

    private Task RemoveKeyframe(Guid keyframeID) =>
        BusyStoryboardWrite(loop => loop.RemoveKeyframe(keyframeID), "Could not remove the keyframe");

    /// <summary>
    /// Sequence is left unset and the tests expect the save loop's add to place the keyframe at the
    /// end. The scene is that of the last keyframe by sequence, or 1 when there are none; after a
    /// shot in scene 2, new keyframes join scene 2. Each new keyframe lasts 5 seconds.
    /// </summary>
    private Keyframe NewKeyframe(Guid? imageID) => new()
    {
        _id = Guid.NewGuid(),
        StoryboardID = Storyboard._id,
        SceneNumber = Storyboard.Keyframes.OrderBy(keyframe => keyframe.Sequence).LastOrDefault()?.SceneNumber ?? 1,
        DurationSeconds = 5,
        ImageMediaItemID = imageID,
    };

    private async Task AddKeyframe()
    {
        var keyframe = NewKeyframe(null);
        await BusyStoryboardWrite(loop => loop.AddKeyframes([keyframe]), "Could not add the keyframe");
        // A failed add is caught and leaves the keyframe out of the storyboard; checking for its
        // ID keeps focus from moving to a card that was never drawn.
        if (Storyboard.Keyframes.Any(kf => kf._id == keyframe._id))
        {
            // The rail focuses the element with the card's ID prefix plus "title" once it has
            // rendered, which tests see as a focusElement call.
            _rail?.FocusAfterRender(keyframe._id, "title");
        }
    }

    private async Task AddSelectionToStoryboard()
    {
        // Only images become keyframes, ordered by file name in natural order so that shot-2.png
        // comes before shot-10.png; videos and other kinds in the selection are skipped.
        var images = _selected.Where(item => item.Kind == FileKind.Image)
            .OrderBy(item => MediaPaths.FileNameOf(item.RelativePath), NaturalOrder.Instance)
            .ToList();
        if (images.Count == 0)
        {
            // When the selection has no images, an announcement is set and nothing is written.
            _announcement = "Keyframes take images.";
            return;
        }
        foreach (var item in images)
        {
            // Each chosen image is added to the media map first, so the new cards can resolve
            // their pictures without a reload.
            Remember(item);
        }
        var keyframes = images.Select(image => NewKeyframe(image._id)).ToList();
        await BusyStoryboardWrite(loop => loop.AddKeyframes(keyframes), "Could not add the keyframes");
        // Counts the new keyframes that actually landed in the storyboard; after a caught failure
        // that is 0, and no announcement or focus follows.
        var added = keyframes.Count(keyframe => Storyboard.Keyframes.Any(candidate => candidate._id == keyframe._id));
        if (added == 0)
        {
            return;
        }
        // The wording follows the count: "1 keyframe added…" for one and "N keyframes added…"
        // otherwise. Focus goes to the first new card's title.
        _announcement = added == 1 ? "1 keyframe added to the storyboard." : $"{added} keyframes added to the storyboard.";
        _rail?.FocusAfterRender(keyframes[0]._id, "title");
    }

    private void PickKeyframeImage(Guid keyframeID)
    {
        // Single throws if the keyframe ID is not in the storyboard. ShownOn gives the media ID
        // the card currently shows, if any.
        var shown = KeyframeCardPicture.ShownOn(Storyboard.Keyframes.Single(kf => kf._id == keyframeID), _mediaByID);
        // A picture counts as set only when the shown ID is in the media map and that item is not
        // marked missing.
        var isSet = shown is { } id && _mediaByID.TryGetValue(id, out var item) && !item.IsMissing;
        // The opener ID is the card's "change" or "pick" button ID, which matches the button that
        // opened the picker. The first-frame dialog hands it on as ReturnFocusID.
        _pick!.Open(new ImageTarget(DragDropKind.SetKeyframeImage, keyframeID), $"kf-{keyframeID:N}-{(isSet ? "change" : "pick")}");
    }

    // ── helpers ──

    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    /// <summary>
    /// Adds an unsaved keyframe to the in-memory storyboard with the next sequence number; it
    /// reaches the store only when OpenStoryboardTab saves, so it must be called before that.
    /// </summary>
    private Keyframe AddShot(string title, int scene = 1, double seconds = 5)
    {
        var keyframe = new Keyframe
        {
            StoryboardID = Storyboard._id,
            Sequence = Storyboard.Keyframes.Count + 1,
            Title = title,
            SceneNumber = scene,
            DurationSeconds = seconds,
        };
        Storyboard.Keyframes.Add(keyframe);
        return keyframe;
    }

    /// <summary>
    /// The rail's element IDs start with "kf-", the keyframe ID in "N" format (32 hex digits, no
    /// hyphens) and a dash; tests add suffixes such as "title", "more" or "pick".
    /// </summary>
    private static string K(Guid keyframeID) => $"kf-{keyframeID:N}-";

    private static Task Press(IRenderedComponent<StoryboardTab> cut, string selector) =>
        cut.Find(selector).ClickAsync(new MouseEventArgs());

    /// <summary>
    /// The input event changes the field and the blur commits it, following the commit-on-leave
    /// path of the title and duration fields.
    /// </summary>
    private static async Task TypeAndLeave(IRenderedComponent<StoryboardTab> cut, string selector, string text)
    {
        await cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text });
        await cut.Find(selector).BlurAsync(new FocusEventArgs());
    }

    /// <summary>Picks the file in the picker the workspace opened, as its picker dialog hands it on.</summary>
    private async Task Pick(IRenderedComponent<StoryboardTab> cut, MediaItem file)
    {
        // Runs on the renderer's dispatcher, the way the picker dialog hands a pick to the flow,
        // with a FileEntry built from the media row's path, file name and kind.
        await cut.InvokeAsync(() => _pick!.ImagePicked([new FileEntry(file.RelativePath, Path.GetFileName(file.RelativePath), file.Kind)]));
        // An explicit render is needed because the pick flow changes state outside the tab's own
        // event handling, such as opening the first-frame question.
        cut.Render();
    }

    /// <summary>
    /// Card titles in the order the cards render; a title input with no value attribute yields an
    /// empty string.
    /// </summary>
    private string[] CardTitles(IRenderedComponent<StoryboardTab> cut) =>
        [.. cut.FindAll(".vp-keyframe-title").Select(title => title.GetAttribute("value") ?? "")];

    /// <summary>
    /// Lists the first argument of each recorded JS module call under the given identifier, such as
    /// the element IDs passed to focusElement or scrollIntoViewByID.
    /// </summary>
    private string[] Called(string identifier) =>
        [.. Module.Invocations[identifier].Select(call => call.Arguments[0] as string ?? "")];

    /// <summary>A one-second red video in the bin, made by ffmpeg and listed in the media list.</summary>
    private async Task<MediaItem> AddVideo(string pathInBin)
    {
        // Lists the file in the media rows first with empty content; ffmpeg then overwrites it at
        // the same path under FilesRoot.
        var row = await AddFile(pathInBin, "");
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true };
        // ffmpeg's lavfi colour source writes a one-second 64×36 red clip in yuv420p. -y allows
        // overwriting the placeholder file, -nostdin keeps ffmpeg from reading input, and -v error
        // limits output to errors.
        foreach (var argument in new[]
                 {
                     "-nostdin", "-v", "error", "-y", "-f", "lavfi", "-i", "color=c=red:s=64x36:d=1",
                     "-pix_fmt", "yuv420p", Path.Combine(FilesRoot, row.RelativePath),
                 })
        {
            start.ArgumentList.Add(argument);
        }
        using var ffmpeg = Process.Start(start)!;
        // Standard error is read while ffmpeg runs, so the process cannot stall on a full pipe
        // before it exits.
        var error = ffmpeg.StandardError.ReadToEndAsync();
        await ffmpeg.WaitForExitAsync();
        // A non-zero exit fails the test with ffmpeg's error text as the message. ffmpeg must be
        // on PATH for the video tests.
        Assert.True(ffmpeg.ExitCode == 0, await error);
        return row;
    }

    // ── jobs ──

    [Fact]
    public async Task AddsAnEmptyKeyframeAndFocusesItsTitle()
    {
        var cut = await OpenStoryboardTab();
        Assert.Contains("No keyframes yet", cut.Markup);

        await Press(cut, "#vp-storyboard-add");

        // Keyframes is read back from the store, and Single checks that exactly one keyframe was
        // added.
        var keyframe = (await Saved()).Keyframes.Single();
        // The first keyframe gets sequence 1 and, with no earlier keyframe, scene 1, together with
        // the default 5 seconds and no image.
        Assert.Equal((1, 1, 5.0, (Guid?)null), (keyframe.Sequence, keyframe.SceneNumber, keyframe.DurationSeconds, keyframe.ImageMediaItemID));
        Assert.Equal("1 keyframe, 5 s", cut.Find("#vp-storyboard-summary").TextContent);
        Assert.NotNull(cut.Find($"#{K(keyframe._id)}pick"));
        // The last focus call targets the new card's title, through the FocusAfterRender call in
        // AddKeyframe.
        Assert.Equal($"{K(keyframe._id)}title", Called("focusElement").Last());
        Assert.Null(_callout);
    }

    [Fact]
    public async Task AddsAKeyframeForEachSelectedImageInNameOrderAtTheEndOfTheLastScene()
    {
        AddShot("Opening", scene: 2);
        var ten = await AddFile("shots/shot-10.png");
        var clip = await AddFile("shots/clip.mp4");
        var two = await AddFile("shots/shot-2.png");
        var cut = await OpenStoryboardTab();
        // With nothing selected, the add-from-selection button's title gives the rail's
        // no-selection reason.
        Assert.Equal(StoryboardRail.NoSelectionReason, cut.Find("#vp-storyboard-add-selected").GetAttribute("title"));

        _selected = [ten, clip, two];
        cut.Render();
        // Three items are selected, but the clip is not an image, so the button counts 2.
        Assert.Equal("Add from selected media (2)", cut.Find("#vp-storyboard-add-selected").TextContent);
        await Press(cut, "#vp-storyboard-add-selected");

        // The seeded "Opening" shot is first by sequence and is skipped, leaving only the added
        // keyframes.
        var added = (await Saved()).Keyframes.OrderBy(keyframe => keyframe.Sequence).Skip(1).ToList();
        // Natural name order puts shot-2 before shot-10, whichever order they were selected in.
        Assert.Equal([two._id, ten._id], added.Select(keyframe => keyframe.ImageMediaItemID!.Value));
        // Both new keyframes take scene 2 from the last existing keyframe, not the default scene
        // 1.
        Assert.All(added, keyframe => Assert.Equal(2, keyframe.SceneNumber));
        Assert.Equal("2 keyframes added to the storyboard.", _announcement);
        Assert.Equal(3, cut.FindAll(".vp-keyframe-card").Count);
        Assert.Equal($"{K(added[0]._id)}title", Called("focusElement").Last());
    }

    [Fact]
    public async Task MovesKeyframesWithTheMoveButtons()
    {
        var (a, b, c) = (AddShot("A"), AddShot("B"), AddShot("C"));
        var cut = await OpenStoryboardTab();

        await Press(cut, $"#{K(a._id)}more");
        // The first card cannot move left, so its left button is disabled once the more menu is
        // open.
        Assert.True(cut.Find($"#{K(a._id)}left").HasAttribute("disabled"));
        await Press(cut, $"#{K(a._id)}right");
        await Press(cut, $"#{K(c._id)}more");
        // Moving A right gives B, A, C; moving C left then gives B, C, A, as the next assertion
        // expects.
        await Press(cut, $"#{K(c._id)}left");

        Assert.Equal([b._id, c._id, a._id], (await Saved()).Keyframes.OrderBy(keyframe => keyframe.Sequence).Select(keyframe => keyframe._id));
        Assert.Equal(["B", "C", "A"], CardTitles(cut));
        // After each move, focus returns to the button that was pressed, on the card's new
        // position.
        Assert.Equal([$"{K(a._id)}right", $"{K(c._id)}left"], Called("focusElement").TakeLast(2));
        Assert.Null(_callout);
    }

    [Fact]
    public async Task SetsChangesAndClearsAKeyframesPicture()
    {
        var first = await AddFile("shots/dez-1.png");
        var second = await AddFile("shots/dez-2.png");
        var shot = AddShot("Dez waves");
        var cut = await OpenStoryboardTab();

        // With no image, the card offers "pick"; once an image is set it offers "change", and
        // focus moves there.
        await Press(cut, $"#{K(shot._id)}pick");
        await Pick(cut, first);
        Assert.Equal(first._id, (await Saved()).Keyframes.Single().ImageMediaItemID);
        Assert.Equal("Image set on keyframe 1.", _announcement);
        Assert.Equal($"{K(shot._id)}change", Called("focusElement").Last());

        await Press(cut, $"#{K(shot._id)}change");
        await Pick(cut, second);
        Assert.Equal(second._id, (await Saved()).Keyframes.Single().ImageMediaItemID);

        // Clearing the image saves a null image ID and brings the "pick" button back.
        await Press(cut, ".vp-keyframe-image-clear");
        Assert.Null((await Saved()).Keyframes.Single().ImageMediaItemID);
        Assert.NotNull(cut.Find($"#{K(shot._id)}pick"));
        Assert.Null(_callout);
    }

    [Fact]
    public async Task UsesAVideosFirstFrameAsThePictureOnceAsked()
    {
        var video = await AddVideo("clips/wave.mp4");
        var shot = AddShot("Dez waves");
        var cut = await OpenStoryboardTab();

        await Press(cut, $"#{K(shot._id)}pick");
        // Picking a video does not set it as the image. The pick flow holds it as FrameAsk, which
        // makes StoryboardTab show the first-frame question.
        await Pick(cut, video);
        Assert.Equal("Use the first frame?", cut.Find(".vp-modal-title").TextContent);
        Assert.Contains("wave-first-frame.png", cut.Find(".vp-modal-body").TextContent);
        // Confirming calls the pick flow's UseFirstFrame through the dialog's primary button.
        await Press(cut, ".vp-modal-card .vp-btn-primary");

        // The expected path puts the frame beside the video, with "-first-frame.png" added to the
        // video's name stem.
        var frame = await Service<IMediaItemQueries>().ByRelativePath("presentations/p-001/clips/wave-first-frame.png");
        Assert.NotNull(frame);
        Assert.Equal(frame._id, (await Saved()).Keyframes.Single().ImageMediaItemID);
        // Checks that the written file begins with the PNG signature bytes, so an image was
        // actually encoded rather than an empty file listed.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'],
            File.ReadAllBytes(Path.Combine(FilesRoot, frame.RelativePath)).Take(4));
        Assert.Empty(cut.FindAll(".vp-modal-card"));
        Assert.NotNull(cut.Find($"#{K(shot._id)}change"));
        Assert.Null(_callout);
    }

    [Fact]
    public async Task EditsTheTitleTheSecondsRoundedToTheHalfAndTheSceneIntoANewOne()
    {
        var shot = AddShot("Dez", scene: 1);
        AddShot("Later", scene: 3);
        var cut = await OpenStoryboardTab();

        await TypeAndLeave(cut, $"#{K(shot._id)}title", "Dez waves");
        // A duration of 2.3 is expected to round to the nearest half second, 2.5, with the note
        // "Rounded to 2.5 s." on the card.
        await TypeAndLeave(cut, $"#{K(shot._id)}duration", "2.3");
        // Choosing "new" moves the shot to one past the highest scene in use: with scenes 1 and 3
        // present, it becomes scene 4.
        await cut.Find($"#{K(shot._id)}scene").ChangeAsync(new ChangeEventArgs { Value = "new" });

        var saved = (await Saved()).Keyframes.Single(keyframe => keyframe._id == shot._id);
        Assert.Equal(("Dez waves", 2.5, 4), (saved.Title, saved.DurationSeconds, saved.SceneNumber));
        Assert.Equal("2.5", cut.Find($"#{K(shot._id)}duration").GetAttribute("value"));
        Assert.Contains("Rounded to 2.5 s.", cut.Find($"#{K(shot._id)}card").TextContent);
        // After the move scene 1 is empty, so the options list only scenes 3 and 4 and then "New
        // scene".
        Assert.Equal(["Scene 3", "Scene 4", "New scene"],
            cut.FindAll($"#{K(shot._id)}scene option").Select(option => option.TextContent));
        Assert.Null(_callout);
    }

    [Fact]
    public async Task RemovesAKeyframeOnceConfirmed()
    {
        var (first, second) = (AddShot("Dez"), AddShot("Ana"));
        var cut = await OpenStoryboardTab();

        await Press(cut, $"#{K(first._id)}more");
        await Press(cut, $"#{K(first._id)}remove");
        // The confirmation names the keyframe by its position, here 1.
        Assert.Equal("Remove keyframe 1?", cut.Find(".vp-modal-title").TextContent);
        await Press(cut, ".vp-modal-card .vp-btn-danger");

        Assert.Equal([second._id], (await Saved()).Keyframes.Select(keyframe => keyframe._id));
        Assert.Equal(["Ana"], CardTitles(cut));
        Assert.Empty(cut.FindAll(".vp-modal-card"));
        // After the removal the remaining card's more menu is open and focus is on its remove
        // button, so keyboard users stay in the same place.
        Assert.Equal("true", cut.Find($"#{K(second._id)}more").GetAttribute("aria-expanded"));
        Assert.Equal($"{K(second._id)}remove", Called("focusElement").Last());
        Assert.Null(_callout);
    }

    [Fact]
    public async Task OpensTheShotOnItsOwnOnWhatItNeedsAndOnItsStartImage()
    {
        var source = AddShot("Dez");
        var shot = AddShot("Dez again");
        shot.MadeFromKeyframeID = source._id;
        var cut = await OpenStoryboardTab();

        // The title is typed without a blur. The open-shot press is expected to save it first, as
        // the next assertion checks.
        await cut.Find($"#{K(shot._id)}title").InputAsync(new ChangeEventArgs { Value = "Dez waves again" });
        await Press(cut, $"#{K(shot._id)}open-shot");
        Assert.Equal("Dez waves again", (await Saved()).Keyframes.Single(keyframe => keyframe._id == shot._id).Title);
        await Press(cut, $"#{K(shot._id)}needs");
        // The needs button counts ready items out of 7 and names the first one missing.
        Assert.StartsWith("0 of 7 ready · Say who is on screen", cut.Find($"#{K(shot._id)}needs").TextContent);
        await Press(cut, $"#{K(shot._id)}made-from");

        // Open-shot records no section and no onMissing. Needs goes through OpenShotFromCard with
        // onMissing true. Made-from goes through the handle's ShowShot with the Images section, so
        // onMissing follows from the section being given.
        Assert.Equal([(shot._id, null, false), (shot._id, null, true), (shot._id, ShotSection.Images, true)], _shotsShown);
    }

    [Fact]
    public async Task JumpsToASceneFromItsLabel()
    {
        AddShot("Dez", scene: 1);
        var ana = AddShot("Ana", scene: 2);
        var cut = await OpenStoryboardTab();

        // The second scene slot's label scrolls to the first card of scene 2 and becomes the only
        // label marked aria-current.
        await Press(cut, ".vp-scene-slot:nth-child(2) .vp-scene-label");

        Assert.Equal($"{K(ana._id)}card", Called("scrollIntoViewByID").Last());
        Assert.Equal("true", cut.Find(".vp-scene-slot:nth-child(2) .vp-scene-label").GetAttribute("aria-current"));
        Assert.Null(cut.Find(".vp-scene-slot:nth-child(1) .vp-scene-label").GetAttribute("aria-current"));
    }

    [Fact]
    public async Task ApprovesTheAnimaticAndClearsTheApproval()
    {
        var shot = AddShot("Dez", seconds: 4);
        // Only the built version is set; the approve button records it as the approved version
        // together with the cut.
        Storyboard.AnimaticBuiltVersion = 2;
        var cut = await OpenStoryboardTab();
        Assert.Equal("Animatic v2", cut.Find("#vp-animatic .vp-status-pill").TextContent);

        await Press(cut, "#vp-animatic-approve");
        var approved = await Saved();
        Assert.Equal(2, approved.AnimaticApprovedVersion);
        // The approved cut stores each keyframe with its duration at approval time, here one shot
        // of 4 seconds.
        Assert.Equal([(shot._id, 4.0)], approved.AnimaticApprovedCut.Select(cutShot => (cutShot.KeyframeID, cutShot.DurationSeconds)));
        cut.WaitForAssertion(() => Assert.Equal("Animatic v2 approved", cut.Find("#vp-animatic .vp-status-pill").TextContent));

        await Press(cut, "#vp-animatic-clear");
        Assert.Equal("Clear the animatic approval?", cut.Find(".vp-modal-title").TextContent);
        await Press(cut, ".vp-modal-card .vp-btn-danger");

        var cleared = await Saved();
        Assert.Null(cleared.AnimaticApprovedVersion);
        Assert.Empty(cleared.AnimaticApprovedCut);
        // Clearing is confirmed through a dialog; after it the approved version is null, the cut
        // is empty and the approve button returns.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find("#vp-animatic-approve")));
        Assert.Equal("none", cut.Find("#vp-animatic").GetAttribute("data-animatic"));
    }

    [Fact]
    public async Task ShowsTheFirstFrameOfAShotsClipOnItsCard()
    {
        var clip = await AddVideo("clips/dez.mp4");
        var still = await AddFile("shots/dez.png");
        var shot = AddShot("Dez waves");
        shot.ImageMediaItemID = still._id;
        // The shot has both a still start image and a clip; the card is expected to show the
        // clip's first frame while the start image stays as it was.
        shot.AssetMediaItemID = clip._id;
        var cut = await OpenStoryboardTab();

        // The card-picture run works in the background and re-renders through the host callback;
        // the wait is extended to 10 seconds to allow for frame extraction.
        cut.WaitForAssertion(() => Assert.Equal("clip", cut.Find($"#{K(shot._id)}card .vp-keyframe-image").GetAttribute("data-card-picture")),
            TimeSpan.FromSeconds(10));

        var frame = await Service<IMediaItemQueries>().ByRelativePath("presentations/p-001/clips/dez-first-frame.png");
        Assert.NotNull(frame);
        var saved = (await Saved()).Keyframes.Single();
        // The extracted frame is stored as the card image, separate from the start image, which is
        // still the still.
        Assert.Equal((frame._id, still._id), (saved.CardImageMediaItemID!.Value, saved.ImageMediaItemID!.Value));
        Assert.Equal("Start image…", cut.Find($"#{K(shot._id)}change").TextContent);
        Assert.True(File.Exists(Path.Combine(FilesRoot, frame.RelativePath)));
    }

    protected override void Dispose(bool disposing)
    {
        // The card-picture run is disposed before the save loop it was built over; then the
        // harness cleans up.
        _cardPictures?.Dispose();
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The Storyboard tab as the workspace draws it: the rail over the open storyboard, its adds,
    /// moves, removes, edits, picks and shot openings going to the workspace's handlers, and the
    /// "Use the first frame?" question while a picked video waits on it. The tab draws again after
    /// each of these, as the workspace does.
    /// </summary>
    private sealed class StoryboardTab : ComponentBase
    {
        /// <summary>
        /// The test class itself is passed in, so each render reads its current fields and calls
        /// its handlers.
        /// </summary>
        [Parameter] public StoryboardRailTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var w = Workspace;
            // Sequence numbers are fixed constants, so the renderer sees the same frame positions
            // on every build.
            builder.OpenComponent<StoryboardRail>(0);
            builder.AddComponentParameter(1, nameof(StoryboardRail.Storyboard), w.Storyboard);
            builder.AddComponentParameter(2, nameof(StoryboardRail.SelectedMedia), w._selected);
            builder.AddComponentParameter(3, nameof(StoryboardRail.MediaByID), w._mediaByID);
            builder.AddComponentParameter(4, nameof(StoryboardRail.IsBusy), w._isBusy);
            // Each rail callback is created with this component as its receiver, so the tab
            // renders again after the handler runs.
            builder.AddComponentParameter(5, nameof(StoryboardRail.OnMove),
                EventCallback.Factory.Create<(Guid, int)>(this, w.MoveKeyframe));
            builder.AddComponentParameter(6, nameof(StoryboardRail.OnUpdate), EventCallback.Factory.Create<Keyframe>(this, w.UpdateKeyframe));
            builder.AddComponentParameter(7, nameof(StoryboardRail.OnRemove), EventCallback.Factory.Create<Guid>(this, w.RemoveKeyframe));
            builder.AddComponentParameter(8, nameof(StoryboardRail.OnOpenShot),
                EventCallback.Factory.Create<(Guid, bool)>(this, w.OpenShotFromCard));
            builder.AddComponentParameter(9, nameof(StoryboardRail.OnAdd), EventCallback.Factory.Create(this, w.AddKeyframe));
            builder.AddComponentParameter(10, nameof(StoryboardRail.OnAddFromSelection),
                EventCallback.Factory.Create(this, w.AddSelectionToStoryboard));
            builder.AddComponentParameter(11, nameof(StoryboardRail.OnPickImage), EventCallback.Factory.Create<Guid>(this, w.PickKeyframeImage));
            // Captures the rendered rail, so AddKeyframe and AddSelectionToStoryboard can call
            // FocusAfterRender on it.
            builder.AddComponentReferenceCapture(12, rail => w._rail = (StoryboardRail)rail);
            builder.CloseComponent();

            // The dialog is drawn only while the pick flow holds a first-frame question; once that
            // is confirmed or cancelled and the tab renders again, it disappears.
            if (w._pick?.FrameAsk is { } ask)
            {
                builder.OpenComponent<ConfirmDialog>(13);
                builder.AddComponentParameter(14, nameof(ConfirmDialog.Title), "Use the first frame?");
                builder.AddComponentParameter(15, nameof(ConfirmDialog.ConfirmLabel), "Use first frame");
                // Focus returns to the button that opened the picker, whose ID the pick flow kept
                // as OpenerID.
                builder.AddComponentParameter(16, nameof(ConfirmDialog.ReturnFocusID), w._pick.OpenerID);
                builder.AddComponentParameter(17, nameof(ConfirmDialog.OnConfirm), EventCallback.Factory.Create(this, w._pick.UseFirstFrame));
                builder.AddComponentParameter(18, nameof(ConfirmDialog.OnCancel), EventCallback.Factory.Create(this, w._pick.CancelFirstFrame));
                builder.AddComponentParameter(19, nameof(ConfirmDialog.Message), (RenderFragment)(message =>
                {
                    message.AddContent(20, "The first frame of ");
                    message.OpenElement(21, "strong");
                    message.AddContent(22, ask.File.Name);
                    message.CloseElement();
                    message.AddContent(23, " will be saved as ");
                    message.OpenElement(24, "strong");
                    // The saved file name is the picked file's name stem with "-first-frame.png"
                    // added, so wave.mp4 is announced as wave-first-frame.png.
                    message.AddContent(25, Path.GetFileNameWithoutExtension(ask.File.Name) + "-first-frame.png");
                    message.CloseElement();
                    message.AddContent(26, " in the same folder and used as this shot's start image. Proceed?");
                }));
                builder.CloseComponent();
            }
        }
    }
}
