/*
 * Drives the storyboard page end to end to check jobs that cross its panels: turning the pool's
 * selection into keyframes, tile menu actions, drops on the rail, cards and character records,
 * picture-problem fixes, trying a start image again, and the rail's layout. Each test builds its
 * storyboard and files through the harness, then Open saves the storyboard and renders the page.
 * The test then acts through clicks, or by calling the workspace's drop and show methods directly.
 * Most outcomes are read back through the storyboard and media queries, so they reflect what was
 * stored; status text is read from the rendered markup.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Pages;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The jobs only the storyboard workspace joins, through the page at /storyboards/{ID} over the
/// host's stand-ins: the media pool's selection and tile actions handed to the board and the
/// records, the script's drops, and the picture-problems callout. Events are awaited and the
/// results read back from the stores, since the save loop writes behind them.
/// </summary>
public sealed class WorkspaceJobsTests : WorkspaceHarness
{
    /// <summary>Adds a shot at the end of the board, before the page opens.</summary>
    private Keyframe Shot(Guid? image = null, KeyframeMaking? making = null)
    {
        // Sequence is one past the current count, so shots added one after another get 1, 2, 3 in
        // board order.
        var keyframe = new Keyframe
        {
            _id = Guid.NewGuid(),
            StoryboardID = Storyboard._id,
            Sequence = Storyboard.Keyframes.Count + 1,
            SceneNumber = 1,
            DurationSeconds = 5,
            ImageMediaItemID = image,
            Making = making,
        };
        // The shot lives only in the harness's copy until Open calls Save.
        Storyboard.Keyframes.Add(keyframe);
        return keyframe;
    }

    /// <summary>Saves the storyboard as it stands and opens its page, waiting until the pool lists its files.</summary>
    private async Task<IRenderedComponent<StoryboardPage>> Open(int files = 0)
    {
        // The storyboard is saved before rendering so the page finds it, with its shots, when it
        // loads by ID.
        await Save();
        var cut = Render<StoryboardPage>(p => p.Add(x => x.ID, Storyboard._id));
        cut.WaitForAssertion(() =>
        {
            // Only tiles whose data-path ends in .png are counted, so a file such as notes.pdf is
            // left out. The storyboard panel must also exist before a test goes on.
            Assert.Equal(files, cut.FindAll("li.b3files-tile[data-path$='.png']").Count);
            Assert.NotNull(cut.Find(".vp-storyboard"));
        });
        return cut;
    }

    /// <summary>
    /// Reaches the workspace instance so tests can call its drop and show methods without a browser
    /// drag.
    /// </summary>
    private static StoryboardWorkspace Workspace(IRenderedComponent<StoryboardPage> cut) =>
        cut.FindComponent<StoryboardWorkspace>().Instance;

    /// <summary>
    /// Reads through the queries, so assertions see what was saved rather than the harness's
    /// in-memory storyboard.
    /// </summary>
    private async Task<Storyboard> Stored() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    /// <summary>The stored shots in board order.</summary>
    private async Task<Keyframe[]> StoredShots() => [.. (await Stored()).Keyframes.OrderBy(keyframe => keyframe.Sequence)];

    /// <summary>
    /// Tiles are matched by bin folder plus file name; ctrl adds to the selection instead of
    /// replacing it.
    /// </summary>
    private Task Tile(IRenderedComponent<StoryboardPage> cut, string name, bool ctrl = false) =>
        cut.Find($"li.b3files-tile[data-path='{Storyboard.BinFolder}/{name}']").ClickAsync(new MouseEventArgs { CtrlKey = ctrl });

    [Fact]
    public async Task AddsThePoolsSelectionToTheStoryboardInNameOrder()
    {
        // Files are added, and later clicked, in reverse, so the expected order shot1 then shot2
        // can only come from sorting by name.
        var second = await AddFile("shot2.png");
        var first = await AddFile("shot1.png");
        var cut = await Open(files: 2);

        await Tile(cut, "shot2.png");
        // A plain click on shot2 and then a ctrl click on shot1 leave both selected, which the
        // button's count of 2 confirms.
        await Tile(cut, "shot1.png", ctrl: true);
        cut.WaitForAssertion(() => Assert.Equal("Add from selected media (2)", cut.Find("#vp-storyboard-add-selected").TextContent.Trim()));
        await cut.Find("#vp-storyboard-add-selected").ClickAsync(new MouseEventArgs());

        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("li.vp-keyframe-slot").Count));
        Assert.Equal([first._id, second._id], (await StoredShots()).Select(shot => shot.ImageMediaItemID));
        Assert.Contains("2 keyframes added to the storyboard.", cut.Find("#vp-workspace-status").TextContent);
    }

    [Fact]
    public async Task UseAsSetsTheImageOfTheCharacterOpenOnTheCharactersTab()
    {
        var face = await AddFile("face.png");
        // Mara is added first and never opened, so the expected [null, face] shows that only the
        // open character, Dez, got the image.
        Storyboard.CharacterSheets.Add(new CharacterSheet { _id = Guid.NewGuid(), Name = "Mara" });
        var dez = new CharacterSheet { _id = Guid.NewGuid(), Name = "Dez" };
        Storyboard.CharacterSheets.Add(dez);
        var cut = await Open(files: 1);
        await cut.Find($"#vp-work-tab-{StoryboardWorkspace.CharactersTabKey}").ClickAsync(new MouseEventArgs());
        await cut.Find($"#vp-character-tab-{dez._id:N}").ClickAsync(new MouseEventArgs());

        // There is one file, so there is exactly one tile whose menu can open.
        await cut.Find("li.b3files-tile button.b3files-tile-menu").ClickAsync(new MouseEventArgs());
        var action = cut.FindAll("button.b3files-tile-action").Single(button => button.TextContent.Contains("Use as 3-panel sheet"));
        Assert.Equal("Sets the image on Dez", action.GetAttribute("title"));
        await action.ClickAsync(new MouseEventArgs());

        Assert.Equal([null, face._id], (await Stored()).CharacterSheets.Select(sheet => sheet.ReferenceMediaItemID));
    }

    [Fact]
    public async Task DropsAMediaTileOnTheRailACardAndARecord()
    {
        var first = await AddFile("first.png");
        var dropped = await AddFile("dropped.png");
        var notes = await AddFile("notes.pdf");
        var card = Shot(first._id);
        var sheet = new CharacterSheet { _id = Guid.NewGuid(), Name = "Mara" };
        Storyboard.CharacterSheets.Add(sheet);
        var cut = await Open(files: 2);
        var workspace = Workspace(cut);

        // The rail accepts a picture, while a keyframe refuses the PDF.
        Assert.True(await workspace.CanDrop(DragIDs.Media(dropped._id), DragZones.Storyboard));
        Assert.False(await workspace.CanDrop(DragIDs.Media(notes._id), DragZones.Keyframe(card._id)));

        // Dropping on the rail at index 0 inserts a new shot ahead of the existing card, giving
        // [dropped, first].
        await workspace.OnDragDropped(DragIDs.Media(dropped._id), "media", DragZones.Storyboard, 0);
        Assert.Equal([dropped._id, first._id], (await StoredShots()).Select(shot => shot.ImageMediaItemID));

        // Dropping on an existing card replaces that card's image rather than adding a shot.
        await workspace.OnDragDropped(DragIDs.Media(dropped._id), "media", DragZones.Keyframe(card._id), 0);
        Assert.Equal(dropped._id, (await StoredShots()).Single(shot => shot._id == card._id).ImageMediaItemID);

        await workspace.OnDragDropped(DragIDs.Media(dropped._id), "media", DragZones.Character(sheet._id), 0);
        Assert.Equal(dropped._id, (await Stored()).CharacterSheets.Single().ReferenceMediaItemID);

        // The refused drop still reaches OnDragDropped; the workspace answers with a status
        // message and the card keeps its image.
        await workspace.OnDragDropped(DragIDs.Media(notes._id), "media", DragZones.Keyframe(card._id), 0);
        cut.WaitForAssertion(() => Assert.Equal("Keyframes take images.", cut.Find("#vp-workspace-status").TextContent));
    }

    [Fact]
    public async Task DraggingACardReordersTheBoard()
    {
        var a = Shot();
        var b = Shot();
        var c = Shot();
        var cut = await Open();

        // Moving c to index 0 on the rail leaves a and b after it in their old order, giving c, a,
        // b.
        await Workspace(cut).OnDragDropped(DragIDs.Keyframe(c._id), DragZones.Storyboard, DragZones.Storyboard, 0);

        Assert.Equal([c._id, a._id, b._id], (await StoredShots()).Select(shot => shot._id));
        cut.WaitForAssertion(() => Assert.Equal("Keyframe moved to position 1.", cut.Find("#vp-workspace-status").TextContent));
    }

    [Fact]
    public async Task MovesASuppliedStillIntoItsShotsFile()
    {
        var still = await AddFile("interview.png");
        // A Supplied shot that holds its picture as an image raises the picture-problems callout,
        // which offers to use that file as the shot's file.
        var card = Shot(still._id, KeyframeMaking.Supplied);
        var cut = await Open(files: 1);

        var use = cut.WaitForElement($".{StoryboardWorkspace.PictureProblemUseFileClass}");
        Assert.Equal("Use interview.png as this shot's file", use.TextContent.Trim());
        await use.ClickAsync(new MouseEventArgs());

        var saved = (await StoredShots()).Single();
        // Using the file moves the id from the image slot to the asset slot.
        Assert.Equal(still._id, saved.AssetMediaItemID);
        Assert.Null(saved.ImageMediaItemID);
        var row = await Service<IMediaItemQueries>().ByID(still._id);
        // The media row is also recorded as a take for this keyframe's video.
        Assert.Equal(new TakeTarget(TakeTargetKind.KeyframeVideo, card._id), row!.Take!.Target);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll($"#{StoryboardWorkspace.SuppliedStillsNoticeID}")));
    }

    [Fact]
    public async Task RelinksAPictureWhoseFileMoved()
    {
        var old = await AddFile("dusk.png");
        var card = Shot(old._id);
        // With its file deleted, the shot's image points at nothing; the same name under old/ is
        // then offered as the match.
        File.Delete(Path.Combine(FilesRoot, old.RelativePath));
        var moved = await AddFile("old/dusk.png");
        var cut = await Open();

        var use = cut.WaitForElement($".{StoryboardWorkspace.PictureProblemUseMatchClass}");
        // The offered button carries the moved row's id, so the test can tell it picked the new
        // row and not the old one.
        Assert.Equal(moved._id.ToString(), use.GetAttribute("data-media-id"));
        await use.ClickAsync(new MouseEventArgs());

        Assert.Equal(moved._id, (await StoredShots()).Single(shot => shot._id == card._id).ImageMediaItemID);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll($"#{StoryboardWorkspace.SuppliedStillsNoticeID}")));
    }

    [Fact]
    public async Task APictureDroppedOnAShotOrARecordIsStampedInTheSameSaveSoAnEditAfterAReloadFlagsIt()
    {
        var picture = await AddFile("picture.png");
        var card = Shot();
        card.Prompt = "Mara waves.";
        var mara = new CharacterSheet { _id = Guid.NewGuid(), Name = "Mara", Look = "tall" };
        Storyboard.CharacterSheets.Add(mara);
        var cut = await Open(files: 1);

        // Both drops happen in one session, so each picture is stamped as it is saved.
        await Workspace(cut).OnDragDropped(DragIDs.Media(picture._id), "media", DragZones.Keyframe(card._id), 0);
        await Workspace(cut).OnDragDropped(DragIDs.Media(picture._id), "media", DragZones.Character(mara._id), 0);
        // Disposing the page ends the first session before the stored copy is edited outside the
        // workspace.
        await DisposeComponentsAsync();
        var stored = await Stored();
        // Changing the prompt and the look after the drops makes both stamped pictures out of
        // date, so the reopened page counts 2.
        stored.Keyframes.Single().Prompt = "Mara runs.";
        stored.CharacterSheets.Single().Look = "short";
        await Service<IStoryboardCommands>().Save(stored);
        cut = Render<StoryboardPage>(p => p.Add(x => x.ID, Storyboard._id));

        cut.WaitForAssertion(() => Assert.Equal("2 pictures to check", cut.Find("#vp-picture-checks").TextContent));
    }

    [Fact]
    public async Task TryingAShotsStartImageAgainShowsThePromptItsStartImageSectionShows()
    {
        var start = await AddFile("start.png");
        var kitchen = new Location { _id = Guid.NewGuid(), Name = "Kitchen" };
        Storyboard.Locations.Add(kitchen);
        var card = Shot(start._id);
        (card.Prompt, card.LocationID, card.NoOneOnScreen) = ("The kettle boils.", kitchen._id, true);
        var cut = await Open(files: 1);
        // The dispatcher runs ShowShot, since component state must change on the renderer's
        // thread.
        await cut.InvokeAsync(() => Workspace(cut).ShowShot(card._id, ShotSection.StartImage));

        // The takes list sits behind the section's more menu and a toggle, so both are opened
        // before trying again.
        await cut.WaitForElement("#vp-shot-start-more").ClickAsync(new MouseEventArgs());
        await cut.Find("#vp-shot-start-takes-toggle").ClickAsync(new MouseEventArgs());
        await cut.WaitForElement("#vp-shot-start-takes-try-again").ClickAsync(new MouseEventArgs());
        await cut.Find("#vp-shot-start-takes-show-prompt").ClickAsync(new MouseEventArgs());

        var shown = cut.Find("#vp-shot-start-prompt").TextContent;
        // The shown prompt names the location by its name, not its id.
        Assert.Contains("Place: Kitchen.", shown);
        // Trying again must show the same prompt text as the start image section, not a
        // differently built one.
        cut.WaitForAssertion(() => Assert.Equal(shown, cut.Find("#vp-shot-start-takes-prompt").TextContent));
    }

    [Fact]
    public async Task TheRailLaysItsCardsOutInTheRowItsDropsAreReadAlong()
    {
        Shot();
        Shot();
        var cut = await Open();

        // The axis attribute tells the drop code to read positions along the row.
        Assert.Equal("x", cut.Find("ol.vp-storyboard-rail").GetAttribute("data-axis"));
        // The stylesheet rule for the rail is read from source to check that it lays out as a row,
        // flex with no column direction, matching the x axis.
        var rule = Regex.Match(File.ReadAllText(StyleSheet()), @"\.vp-storyboard-rail\s*\{(?<body>[^}]*)\}").Groups["body"].Value;
        Assert.Contains("display: flex", rule);
        Assert.DoesNotContain("column", rule);
    }

    /// <summary>The plug-in's stylesheet, beside these tests in the source tree.</summary>
    private static string StyleSheet([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "src", "wwwroot", "videoproducer.css");
}
