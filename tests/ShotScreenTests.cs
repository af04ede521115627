/*
 * Tests the shot screen by drawing it inside ShotTab, a test component that stands in for the
 * workspace. ShotTab finds the open shot by _openID on each render, looks its media up in _media,
 * and points every callback at this class: edits go to Write and the save loop, picks go to the
 * pick flow, previous and next go to Walk, and other go-tos are recorded in _went. Open must run
 * first, since it saves the storyboard and builds the loop and pick flow that the tab uses. Each
 * test drives the screen with clicks, input and blur, then checks the stored shot through Saved
 * and the markup.
 */
using System.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.State;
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
/// The shot screen's jobs, drawn as the workspace draws it: over a storyboard open in a save loop,
/// its edits written through that loop, its picks going to the workspace's pick flow, its moves and
/// go-tos to the workspace's handlers, inside the handle's cascade.
/// </summary>
public sealed class ShotScreenTests : WorkspaceHarness
{
    /// <summary>
    /// Navigation callbacks that change no state append "where" or "where id" here, so tests can
    /// assert which go-tos fired and in what order; Walk adds nothing.
    /// </summary>
    private readonly List<string> _went = [];
    /// <summary>
    /// Built by Open and used by Write and the pick flow; null until Open runs, and disposed in
    /// Dispose.
    /// </summary>
    private StoryboardSaveLoop? _loop;
    /// <summary>
    /// Built and attached by Open; OnPickImage and OnPickEndImage open it, and Pick hands it the
    /// chosen file.
    /// </summary>
    private MediaPickFlow? _pick;
    /// <summary>
    /// ShotTab finds this shot with Single on each render, so it must be in Storyboard.Keyframes;
    /// Walk changes it.
    /// </summary>
    private Guid _openID;
    /// <summary>
    /// Null lets the screen choose the section to open on; SectionChanged writes the choice back
    /// here, so tests can read it.
    /// </summary>
    private ShotSection? _section;
    /// <summary>
    /// Passed to the screen as OpenVersion; only Walk changes it, one step per move.
    /// </summary>
    private int _version;

    /// <summary>The workspace's media map: the media list as opened, and each file a pick used.</summary>
    private Dictionary<Guid, MediaItem> _media = [];

    private async Task<IRenderedComponent<ShotTab>> Open(Keyframe shot, ShotSection? section = null)
    {
        // The storyboard and the shots already added in memory are stored before the loop is
        // built, so that Saved can find them by id.
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), null, Time);
        _pick = new MediaPickFlow(Service<IMediaItemQueries>(), Service<IMediaStyleStampCommands>(),
            Service<IMediaOverlayReconciler>(), Service<IFirstFrameImageWriter>(), Service<IErrorLogger>(), new CurrentCardTracker());
        // Ties the pick flow to this storyboard and loop before any pick runs.
        _pick.Attach(Storyboard, _loop);
        // Each item a pick uses goes into a new copy of the map, keyed by its id, and the copy
        // replaces the field, so ShotTab's lookups find the picked file on the next render.
        _pick.ItemUsed += item => _media = new(_media) { [item._id] = item };
        // A copy, so adding picked items leaves the harness's Media as it was.
        _media = new(Media);
        (_openID, _section) = (shot._id, section);
        return RenderInWorkspace<ShotTab>(p => p.Add(x => x.Workspace, this));
    }

    private Keyframe AddShot(string title, KeyframeMaking? making = null)
    {
        // Sequence is one past the current count, so shots added in order are numbered 1, 2 and so
        // on; every shot is on scene 1 and lasts 5 seconds.
        var shot = new Keyframe
        {
            StoryboardID = Storyboard._id, Sequence = Storyboard.Keyframes.Count + 1, SceneNumber = 1, DurationSeconds = 5,
            Title = title, Making = making,
        };
        // Only in memory; Open's Save is what stores the shot.
        Storyboard.Keyframes.Add(shot);
        return shot;
    }

    /// <summary>A one-second red video in the bin, made by ffmpeg and listed in the media list.</summary>
    private async Task<MediaItem> AddVideo(string pathInBin)
    {
        // The empty file registers the media row; ffmpeg then writes a real video over that path
        // under FilesRoot.
        var row = await AddFile(pathInBin, "");
        // Needs ffmpeg on the PATH; -y overwrites the file and the lavfi colour source gives one
        // second at 64x36.
        using var ffmpeg = Process.Start("ffmpeg",
            ["-nostdin", "-v", "error", "-y", "-f", "lavfi", "-i", "color=c=red:s=64x36:d=1", "-pix_fmt", "yuv420p",
                Path.Combine(FilesRoot, row.RelativePath)]);
        await ffmpeg.WaitForExitAsync();
        // A nonzero exit fails the test here rather than at a later, less clear assert.
        Assert.Equal(0, ffmpeg.ExitCode);
        return row;
    }

    /// <summary>
    /// Blocks on the query and reads the shot back from the store, not from memory; Single throws
    /// if the shot was never saved.
    /// </summary>
    private Keyframe Saved(Keyframe shot) =>
        Service<IStoryboardQueries>().ByID(Storyboard._id).GetAwaiter().GetResult()!.Keyframes.Single(saved => saved._id == shot._id);

    private static Task Press(IRenderedComponent<ShotTab> cut, string selector) => cut.Find(selector).ClickAsync(new MouseEventArgs());

    private static async Task TypeAndLeave(IRenderedComponent<ShotTab> cut, string selector, string text)
    {
        // Input alone changes the field; the blur that follows is the leave after which tests read
        // the stored value.
        await cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text });
        await cut.Find(selector).BlurAsync(new FocusEventArgs());
    }

    /// <summary>Whether the section's tab is marked met.</summary>
    private static bool IsMet(IRenderedComponent<ShotTab> cut, string key) =>
        cut.Find($"#vp-shot-tab-{key} .vp-met-mark").ClassList.Contains("is-met");

    /// <summary>Picks the file in the picker the workspace opened, as its picker dialog hands it on, and draws the workspace again.</summary>
    private async Task Pick(IRenderedComponent<ShotTab> cut, MediaItem file)
    {
        // Runs on the renderer's dispatcher, handing the pick flow the file as relative path, file
        // name and kind.
        await cut.InvokeAsync(() => _pick!.ImagePicked([new FileEntry(file.RelativePath, Path.GetFileName(file.RelativePath), file.Kind)]));
        // Draws the tab again so it reads the updated shot and _media.
        cut.Render();
    }

    /// <summary>Links the picked file as the open shot's own, as the workspace's asset picker does.</summary>
    private async Task PickFile(IRenderedComponent<ShotTab> cut, MediaItem file)
    {
        // Edits a copy of the open shot and sends it through Write, the same route as the screen's
        // OnChanged.
        var shot = Storyboard.Keyframes.Single(keyframe => keyframe._id == _openID).Copy();
        shot.AssetMediaItemID = file._id;
        await cut.InvokeAsync(() => Write(shot));
        cut.Render();
    }

    // ── jobs ──

    [Fact]
    public async Task OpensOnTheSectionTheShotStillNeedsAndOnTheOneChosen()
    {
        var shot = AddShot("Dez waves");
        // Marking no one on screen and giving a location with a reference image meets the
        // who-and-where section, so the start image is the first section still unmet.
        shot.NoOneOnScreen = true;
        var kitchen = new Location { Name = "Kitchen", ReferenceMediaItemID = (await AddFile("locations/kitchen.png"))._id };
        Storyboard.Locations.Add(kitchen);
        shot.LocationID = kitchen._id;
        var cut = await Open(shot);

        // No section was given, so this value is the screen's own choice, reported through
        // SectionChanged.
        Assert.Equal(ShotSection.StartImage, _section);
        Assert.Equal("true", cut.Find("#vp-shot-tab-start").GetAttribute("aria-selected"));
        Assert.Equal([true, false, false, false], new[] { "who", "start", "clip", "story" }.Select(key => IsMet(cut, key)));

        // The tab click goes out through SectionChanged; Render then draws the screen with the new
        // section.
        await Press(cut, "#vp-shot-tab-story");
        cut.Render();

        Assert.Equal(ShotSection.Story, _section);
        Assert.NotNull(cut.Find("#vp-shot-panel-story #vp-shot-narration"));
    }

    [Fact]
    public async Task MovesToTheNextAndPreviousShotSavingWhatWasTypedAndGoesBack()
    {
        var (first, second) = (AddShot("Dez"), AddShot("Ana"));
        var cut = await Open(first);
        Assert.True(cut.Find("#vp-shot-previous").HasAttribute("disabled"));

        // No blur here: the move to the next shot must save the typed label on its own.
        await cut.Find("#vp-shot-details-label").InputAsync(new ChangeEventArgs { Value = "1a" });
        await Press(cut, "#vp-shot-next");
        cut.Render();

        Assert.Equal("1a", Saved(first).Label);
        // Next went through Walk, so the screen now shows the second shot and the next button is
        // disabled.
        Assert.Equal("Shot 2 · Scene 1 · Ana", cut.Find("#vp-shot-title").TextContent);
        Assert.True(cut.Find("#vp-shot-next").HasAttribute("disabled"));

        await Press(cut, "#vp-shot-previous");
        cut.Render();
        await Press(cut, "#vp-shot-back");

        // The title uses the label "1a" in place of the sequence number once one is set.
        Assert.Equal("Shot 1a · Scene 1 · Dez", cut.Find("#vp-shot-title").TextContent);
        // Previous and next go to Walk and record nothing, so back is the only entry.
        Assert.Equal(["back"], _went);
    }

    [Fact]
    public async Task SayingWhoAndWhereMeetsTheSection()
    {
        var dez = new CharacterSheet { Name = "Dez", ReferenceMediaItemID = (await AddFile("characters/dez.png"))._id };
        var kitchen = new Location { Name = "Kitchen", ReferenceMediaItemID = (await AddFile("locations/kitchen.png"))._id };
        Storyboard.CharacterSheets.Add(dez);
        Storyboard.Locations.Add(kitchen);
        var shot = AddShot("Dez waves");
        var cut = await Open(shot);
        Assert.False(IsMet(cut, "who"));

        // With one character sheet in the storyboard, adding a character adds Dez.
        await Press(cut, "#vp-shot-add-character");
        await cut.Find("#vp-shot-location").ChangeAsync(new ChangeEventArgs { Value = kitchen._id.ToString() });

        Assert.True(IsMet(cut, "who"));
        // Waits because the save loop may finish writing after the events return.
        cut.WaitForAssertion(() => Assert.Equal((dez._id, (Guid?)kitchen._id),
            (Saved(shot).Characters.Single().CharacterSheetID, Saved(shot).LocationID)));
    }

    [Fact]
    public async Task WritingWhatItShowsAndPickingAStartImageMeetsTheSectionAndClearingItDoesNot()
    {
        var still = await AddFile("shots/dez.png");
        var shot = AddShot("Dez waves");
        var cut = await Open(shot, ShotSection.StartImage);

        await TypeAndLeave(cut, "#vp-shot-prompt", "Dez waves from the door.");
        // The pick button calls OnPickImage, which opens the pick flow on this shot's start image;
        // Pick then supplies the file.
        await Press(cut, "#vp-shot-image-pick");
        await Pick(cut, still);

        Assert.Equal(("Dez waves from the door.", (Guid?)still._id), (Saved(shot).Prompt, Saved(shot).ImageMediaItemID));
        Assert.True(IsMet(cut, "start"));

        await Press(cut, "#vp-shot-image-clear");
        cut.Render();

        Assert.Null(Saved(shot).ImageMediaItemID);
        Assert.False(IsMet(cut, "start"));
        Assert.NotNull(cut.Find("#vp-shot-image-pick"));
    }

    [Fact]
    public async Task UsingTheStartImageAsTheFileIsOfferedOnlyForASuppliedShot()
    {
        // A shot made by GeminiVideo, not Supplied, so its start image is not offered as the
        // shot's file.
        var shot = AddShot("Dez waves", KeyframeMaking.GeminiVideo);
        shot.ImageMediaItemID = (await AddFile("shots/dez.png"))._id;
        var cut = await Open(shot);

        Assert.Empty(cut.FindAll("#" + ShotPicture.UseAsFileID));
        Assert.Contains("No file yet", cut.Find(".vp-shot-picture-caption").TextContent);
    }

    [Fact]
    public async Task WritingTheNarrationMeetsTheStory()
    {
        var shot = AddShot("Dez waves");
        var cut = await Open(shot, ShotSection.Story);

        await TypeAndLeave(cut, "#vp-shot-narration", "Dez says hello.");

        Assert.True(IsMet(cut, "story"));
        Assert.Equal("Dez says hello.", Saved(shot).Narration);
    }

    [Fact]
    public async Task LinksAndClearsASuppliedShotsFile()
    {
        var file = await AddFile("shots/dez-final.mp4");
        var shot = AddShot("Dez waves", KeyframeMaking.Supplied);
        var cut = await Open(shot);
        // Drops the 12 characters of "vp-shot-tab-" from each tab id; a supplied shot shows only
        // the file and story tabs.
        Assert.Equal(["file", "story"], cut.FindAll("[role=tab]").Select(tab => tab.Id![12..]));

        await Press(cut, "#vp-shot-file-link");
        // OnPickAsset only records "asset picker", so PickFile stands in for the picker linking
        // the file.
        await PickFile(cut, file);

        Assert.Equal(["asset picker"], _went);
        Assert.True(IsMet(cut, "file"));
        Assert.Contains("dez-final.mp4", cut.Find(".vp-shot-file-link").TextContent);

        await Press(cut, "#vp-shot-file-clear");
        cut.Render();

        Assert.Null(Saved(shot).AssetMediaItemID);
        Assert.False(IsMet(cut, "file"));
    }

    [Fact]
    public async Task PicksAndClearsTheEndImage()
    {
        var end = await AddFile("shots/dez-end.png");
        var shot = AddShot("Dez waves");
        // The end image is picked from the Clip section.
        var cut = await Open(shot, ShotSection.Clip);

        await Press(cut, "#vp-shot-end-pick");
        await Pick(cut, end);

        // ShotTab reaches the end image through KeyframeEndImage.Of, while the stored field is
        // checked directly.
        Assert.Equal(end._id, Saved(shot).EndImageMediaItemID);

        await Press(cut, "#vp-shot-end-clear");
        cut.Render();

        Assert.Null(Saved(shot).EndImageMediaItemID);
        Assert.NotNull(cut.Find("#vp-shot-end-pick"));
    }

    [Fact]
    public async Task StartsTheShotFromTheFirstFrameOfAVideo()
    {
        // The first frame must come from a real video, hence the ffmpeg file.
        var video = await AddVideo("clips/wave.mp4");
        var shot = AddShot("Dez waves");
        var cut = await Open(shot, ShotSection.StartImage);

        await Press(cut, "#vp-shot-image-pick");
        await Pick(cut, video);
        // After the video is picked, the pick flow is told to use its first frame and not the
        // video itself.
        await cut.InvokeAsync(() => _pick!.UseFirstFrame());
        cut.Render();
        await Press(cut, "#vp-shot-start-from-frame");
        // Chooses the shot's own frame as source and types a change padded with spaces, which is
        // stored trimmed.
        await cut.Find("#vp-frame-source-own").ChangeAsync(new ChangeEventArgs { Value = "on" });
        await cut.Find("#vp-frame-change").InputAsync(new ChangeEventArgs { Value = "  Dez wears a coat. " });
        await Press(cut, "#vp-frame-save");
        cut.Render();

        // The frame image is found by the path it was written to, next to the video under the
        // files root.
        var frame = await Service<IMediaItemQueries>().ByRelativePath("presentations/p-001/clips/wave-first-frame.png");
        // Both the start image and the made-from link point to the written frame.
        Assert.Equal((frame!._id, (Guid?)frame._id, "Dez wears a coat."),
            (Saved(shot).ImageMediaItemID!.Value, Saved(shot).MadeFromMediaItemID, Saved(shot).ChangeFromSource));
        Assert.Equal("composed", cut.Find(".vp-shot-start").GetAttribute("data-made-from"));
    }

    [Fact]
    public async Task GoesToTheCharacterLocationViewPropsAndBasePromptTheShotHangsOn()
    {
        var dez = new CharacterSheet { Name = "Dez" };
        var night = new LocationView { Name = "Night" };
        var kitchen = new Location { Name = "Kitchen", Views = [night] };
        Storyboard.CharacterSheets.Add(dez);
        Storyboard.Locations.Add(kitchen);
        var shot = AddShot("Dez waves");
        shot.Characters = [new KeyframeCharacter(dez._id)];
        shot.LocationID = kitchen._id;
        var cut = await Open(shot);

        // The same who-go button goes first to the character; after the character is removed, to
        // the location; after a view is chosen, to that view.
        await Press(cut, "#vp-shot-who-go");
        await Press(cut, "#vp-shot-remove-character-0");
        await Press(cut, "#vp-shot-who-go");
        await cut.Find("#vp-shot-location-view").ChangeAsync(new ChangeEventArgs { Value = night._id.ToString() });
        await Press(cut, "#vp-shot-who-go");
        await Press(cut, "#vp-shot-who-more");
        await Press(cut, "#vp-shot-open-props");
        await Press(cut, "#vp-shot-tab-start");
        cut.Render();
        // The storyboard has no style reference, so the start section's missing-style link goes to
        // the base prompt.
        await Press(cut, "#vp-shot-style-missing-go");

        // Each entry comes from Went or Tab in ShotTab, in the order the buttons were pressed.
        Assert.Equal([$"character {dez._id}", $"location {kitchen._id}", $"view {night._id}", "props", "base prompt"], _went);
    }

    [Fact]
    public async Task AMissingStyleReferenceInTheSeparatePromptsGoesToTheBasePrompt()
    {
        // A random id matches no media item, so the style reference counts as missing.
        Storyboard.BasePrompt.StyleReferenceMediaItemID = Guid.NewGuid();
        CharacterSheet[] people = [new() { Name = "Dez" }, new() { Name = "Ana" }, new() { Name = "Bo" }];
        Storyboard.CharacterSheets.AddRange(people);
        var kitchen = new Location { Name = "Kitchen" };
        Storyboard.Locations.Add(kitchen);
        var shot = AddShot("All three");
        (shot.Characters, shot.LocationID) = ([.. people.Select(person => new KeyframeCharacter(person._id))], kitchen._id);
        var cut = await Open(shot, ShotSection.WhoAndWhere);

        // Three characters and a location are set so the separate prompts can be shown; the
        // base-prompt link is then found by its text.
        await Press(cut, "#" + ShotWhoAndWhere.SeparatePromptsID);
        await cut.FindAll("button").First(button => button.TextContent == "Go to Base prompt").ClickAsync(new MouseEventArgs());

        Assert.Equal(["base prompt"], _went);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the loop first, then the harness; the null check covers tests that fail before
        // Open.
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>The open shot as the workspace draws it, with the workspace's handlers behind its callbacks.</summary>
    private sealed class ShotTab : ComponentBase
    {
        /// <summary>
        /// The test instance, whose fields hold the open shot, media, section and version the tab
        /// draws.
        /// </summary>
        [Parameter] public ShotScreenTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var w = Workspace;
            // Looked up on each render, so Walk and writes through the loop show on the next draw.
            var shot = w.Storyboard.Keyframes.Single(keyframe => keyframe._id == w._openID);
            // A null id and an id missing from _media both give null.
            MediaItem? Of(Guid? id) => id is { } key ? w._media.GetValueOrDefault(key) : null;
            // Went records "where id" and Tab records just "where".
            EventCallback<Guid> Went(string where) => EventCallback.Factory.Create<Guid>(this, id => w._went.Add($"{where} {id}"));
            EventCallback Tab(string where) => EventCallback.Factory.Create(this, () => w._went.Add(where));
            builder.OpenComponent<ShotScreen>(0);
            builder.AddComponentParameter(1, nameof(ShotScreen.Storyboard), w.Storyboard);
            builder.AddComponentParameter(2, nameof(ShotScreen.Keyframe), shot);
            builder.AddComponentParameter(3, nameof(ShotScreen.Media),
                new ShotMedia(w._media, Of(shot.ImageMediaItemID), Of(KeyframeEndImage.Of(w.Storyboard, shot)), Of(shot.AssetMediaItemID)));
            // Previous and next both go to Walk with the target shot's id; the path callback adds
            // to Revealed, and the others record in _went.
            builder.AddComponentParameter(4, nameof(ShotScreen.Navigation), new ShotNavigation(
                Tab("back"), EventCallback.Factory.Create<Guid>(this, w.Walk), EventCallback.Factory.Create<Guid>(this, w.Walk),
                Went("character"), Went("location"), Tab("characters"), Tab("locations"),
                EventCallback.Factory.Create<string>(this, path => w.Revealed.Add(path)),
                Went("view"), Tab("base prompt"), Tab("props")));
            builder.AddComponentParameter(5, nameof(ShotScreen.Section), w._section);
            builder.AddComponentParameter(6, nameof(ShotScreen.SectionChanged),
                EventCallback.Factory.Create<ShotSection>(this, section => w._section = section));
            // Changes only through Walk, one step per move.
            builder.AddComponentParameter(7, nameof(ShotScreen.OpenVersion), w._version);
            // Changes and immediate commits both go through Write to the save loop.
            builder.AddComponentParameter(8, nameof(ShotScreen.OnChanged), EventCallback.Factory.Create<Keyframe>(this, w.Write));
            builder.AddComponentParameter(9, nameof(ShotScreen.OnCommitNow), EventCallback.Factory.Create<Keyframe>(this, w.Write));
            // Each pick opens the pick flow on this shot with a target naming which image it sets.
            builder.AddComponentParameter(10, nameof(ShotScreen.OnPickImage), EventCallback.Factory.Create<string>(this,
                opener => w._pick!.Open(new ImageTarget(DragDropKind.SetKeyframeImage, shot._id), opener)));
            builder.AddComponentParameter(11, nameof(ShotScreen.OnPickEndImage), EventCallback.Factory.Create<string>(this,
                opener => w._pick!.Open(new ImageTarget(DragDropKind.SetKeyframeEndImage, shot._id), opener)));
            builder.AddComponentParameter(12, nameof(ShotScreen.OnPickAsset), EventCallback.Factory.Create<string>(this,
                opener => w._went.Add("asset picker")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Fails unless Open has built the loop.
    /// </summary>
    private Task Write(Keyframe keyframe) => _loop!.WriteKeyframe(keyframe);

    /// <summary>Walks the open screen to another shot, as the workspace does for previous and next.</summary>
    private void Walk(Guid keyframeID)
    {
        // The new id picks the shot ShotTab draws, and the version bump marks a different shot as
        // open.
        _openID = keyframeID;
        _version++;
    }
}
