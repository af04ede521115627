/*
 * Renders the media pool through the workspace harness with bUnit and drives it as a user would,
 * through tile clicks, ctrl-clicks, double-clicks, filter chips, tile menus and viewer buttons.
 * The pool's callbacks write into the _selection and _selectedItems fields, so each fact can check
 * what the workspace would hold. Files are seeded with AddFile or written straight under
 * FilesRoot, and some usage or tool data is set through the media services before Pool renders.
 * Checks cover both the markup and what was stored: the rows read back through IMediaItemQueries
 * and the files on disk.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The media pool's jobs, with the pool rendered as the workspace's media pane renders it: over the
/// storyboard's bin folder, its selection kept by the workspace, its uses line from the storyboard,
/// and reveals going to the host's revealer, over the host's stand-ins.
/// </summary>
public sealed class MediaPoolTests : WorkspaceHarness
{
    /// <summary>
    /// Starts empty and is replaced by a HashSet copy on each SelectionChanged. Pool reads it only
    /// when rendering.
    /// </summary>
    private IReadOnlySet<Guid> _selection = new HashSet<Guid>();
    private IReadOnlyList<MediaItem> _selectedItems = [];

    /// <summary>
    /// Relative paths are what rows store in RelativePath and what tiles carry in data-path.
    /// </summary>
    private string InBin(string name) => $"{Storyboard.BinFolder}/{name}";

    /// <summary>
    /// Absolute path under FilesRoot, used to write or delete files behind the pool's back.
    /// </summary>
    private string OnDisk(string name) => Path.Combine(FilesRoot, InBin(name));

    /// <summary>The pool as the workspace's media pane gives it.</summary>
    private IRenderedComponent<MediaPool> Pool() => RenderInWorkspace<MediaPool>(pool => pool
        .Add(p => p.OwnerKind, "Storyboard")
        .Add(p => p.OwnerID, Storyboard._id)
        .Add(p => p.BinFolder, Storyboard.BinFolder)
        .Add(p => p.Selection, _selection)
        .Add(p => p.SelectionChanged, selection => _selection = selection.ToHashSet())
        .Add(p => p.OnSelectedItemsChanged, items => _selectedItems = items)
        .Add(p => p.OnReveal, HostReveal)
        .Add(p => p.UsesOf, ids => MediaUsesLine.For(Storyboard, ids)!)
        .Add(p => p.Storyboard, Storyboard)
        .Add(p => p.MediaByID, Media));

    /// <summary>
    /// The workspace hands a reveal to the page, which gives it to the host's revealer; the path is
    /// noted on the way.
    /// </summary>
    private EventCallback<string> HostReveal => EventCallback.Factory.Create<string>(this, async path =>
    {
        // The path is recorded before it is forwarded, so Revealed keeps the order of the reveals
        // even when the host refuses one.
        Revealed.Add(path);
        await RevealCallbacks.For(Services, this).InvokeAsync(path);
    });

    /// <summary>
    /// Tiles are read in grid order, so the facts check sorting as well as membership.
    /// </summary>
    private static string[] TileNames(IRenderedComponent<MediaPool> cut) =>
        [.. cut.FindAll("li.b3files-tile").Select(tile => RelativePath.Name(tile.GetAttribute("data-path")!))];

    private IElement Tile(IRenderedComponent<MediaPool> cut, string name) =>
        cut.Find($"li.b3files-tile[data-path='{InBin(name)}']");

    /// <summary>Opens the tile's menu and runs the action whose label is given.</summary>
    private async Task RunAction(IRenderedComponent<MediaPool> cut, string name, string label)
    {
        // The action buttons exist only once the tile's menu is open. Single fails if no action,
        // or more than one, has the label.
        await Tile(cut, name).QuerySelector("button.b3files-tile-menu")!.ClickAsync(new MouseEventArgs());
        await cut.FindAll("button.b3files-tile-action").Single(action => action.TextContent == label).ClickAsync(new MouseEventArgs());
    }

    private static Task Chip(IRenderedComponent<MediaPool> cut, string label) =>
        cut.FindAll("button.vp-chip").Single(chip => chip.TextContent == label).ClickAsync(new MouseEventArgs());

    /// <summary>
    /// Reads the stored row rather than the badge, so it checks that the change was saved.
    /// </summary>
    private async Task<bool> IsUsed(MediaItem row) => (await Service<IMediaItemQueries>().ByID(row._id))!.IsUsed;

    [Fact]
    public async Task RefreshShowsFilesCopiedIntoTheFolderAndDropsARemovedOne()
    {
        await AddFile("shot1.png");
        var cut = Pool();
        cut.WaitForAssertion(() => Assert.Equal(["shot1.png"], TileNames(cut)));

        // These changes happen on disk only, and the grid shows them only after Refresh.
        File.WriteAllText(OnDisk("shot2.png"), "picture");
        File.Delete(OnDisk("shot1.png"));
        await cut.Find("#vp-media-refresh").ClickAsync(new MouseEventArgs());

        cut.WaitForAssertion(() => Assert.Equal(["shot2.png"], TileNames(cut)));
        var rows = await Service<IMediaItemQueries>().UnderFolder(Storyboard.BinFolder);
        // The removed file's row is kept and flagged IsMissing rather than dropped.
        Assert.True(rows.Single(row => row.RelativePath == InBin("shot1.png")).IsMissing);
        Assert.Contains(rows, row => row.RelativePath == InBin("shot2.png") && !row.IsMissing);
    }

    [Fact]
    public async Task FiltersShowAllUsedUnusedAndDocuments()
    {
        var used = await AddFile("used.png");
        await AddFile("unused.mp4");
        await AddFile("brief.pdf");
        await Service<IMediaItemCommands>().SetUsed(used._id, true);
        var cut = Pool();
        // The All filter leaves out the PDF, and tiles are sorted by name.
        cut.WaitForAssertion(() => Assert.Equal(["unused.mp4", "used.png"], TileNames(cut)));

        await Chip(cut, "Used");
        cut.WaitForAssertion(() => Assert.Equal(["used.png"], TileNames(cut)));
        await Chip(cut, "Unused");
        cut.WaitForAssertion(() => Assert.Equal(["unused.mp4"], TileNames(cut)));
        await Chip(cut, "Documents");
        cut.WaitForAssertion(() => Assert.Equal(["brief.pdf"], TileNames(cut)));
        await Chip(cut, "All");
        cut.WaitForAssertion(() => Assert.Equal(["unused.mp4", "used.png"], TileNames(cut)));
    }

    [Fact]
    public async Task SelectingTilesHandsTheirItemsToTheWorkspace()
    {
        var first = await AddFile("shot1.png");
        var second = await AddFile("shot2.png");
        var cut = Pool();
        cut.WaitForAssertion(() => Assert.Equal(2, TileNames(cut).Length));

        await Tile(cut, "shot1.png").ClickAsync(new MouseEventArgs());
        // The plain click selects one tile and the ctrl-click adds the second. The delete button's
        // count follows the selection.
        await Tile(cut, "shot2.png").ClickAsync(new MouseEventArgs { CtrlKey = true });

        cut.WaitForAssertion(() => Assert.Equal("Delete 2", cut.Find("#vp-media-delete").TextContent.Trim()));
        Assert.Equal(new HashSet<Guid> { first._id, second._id }, _selection);
        Assert.Equal(new HashSet<Guid> { first._id, second._id }, _selectedItems.Select(item => item._id).ToHashSet());
        Assert.All(cut.FindAll("li.b3files-tile"), tile => Assert.Equal("true", tile.GetAttribute("aria-selected")));
    }

    [Fact]
    public async Task ViewsAFileAndStepsThroughTheOthersInGridOrder()
    {
        await AddFile("shot10.png");
        await AddFile("shot2.png");
        await AddFile("shot1.png");
        var cut = Pool();
        // Names sort naturally, so shot2 comes before shot10.
        cut.WaitForAssertion(() => Assert.Equal(["shot1.png", "shot2.png", "shot10.png"], TileNames(cut)));

        // A double-click opens the viewer on that file. The counter is its place in the grid's
        // order, here 2 of 3.
        await Tile(cut, "shot2.png").DoubleClickAsync(new MouseEventArgs());
        string Shown() => cut.Find($"#{MediaViewerDialog.ShownID}").GetAttribute("data-path")!;
        cut.WaitForAssertion(() => Assert.Equal(InBin("shot2.png"), Shown()));
        Assert.Equal("2 / 3", cut.Find($"#{MediaViewerDialog.CounterID}").TextContent.Trim());
        Assert.Equal($"files/{InBin("shot2.png")}", cut.Find(".vp-media-viewer-image").GetAttribute("src"));

        await cut.Find($"#{MediaViewerDialog.NextID}").ClickAsync(new MouseEventArgs());
        Assert.Equal(InBin("shot10.png"), Shown());
        await cut.Find($"#{MediaViewerDialog.NextID}").ClickAsync(new MouseEventArgs());
        // Next wraps from the last file back to the first.
        Assert.Equal(InBin("shot1.png"), Shown());
        await cut.Find(".vp-media-viewer").KeyDownAsync(new KeyboardEventArgs { Key = "ArrowLeft" });
        // ArrowLeft on the viewer steps back like Previous and wraps from the first file to the
        // last.
        Assert.Equal(InBin("shot10.png"), Shown());
        await cut.Find($"#{MediaViewerDialog.PreviousID}").ClickAsync(new MouseEventArgs());
        Assert.Equal(InBin("shot2.png"), Shown());
    }

    [Fact]
    public async Task MarksOneFileAsUsedAndThenUnused()
    {
        var shot = await AddFile("shot1.png");
        var cut = Pool();
        cut.WaitForAssertion(() => Assert.Single(TileNames(cut)));

        await RunAction(cut, "shot1.png", "Mark as used");
        cut.WaitForAssertion(() => Assert.NotNull(Tile(cut, "shot1.png").QuerySelector(".vp-media-used-badge")));
        Assert.True(await IsUsed(shot));

        await RunAction(cut, "shot1.png", "Mark as unused");
        cut.WaitForAssertion(() => Assert.Null(Tile(cut, "shot1.png").QuerySelector(".vp-media-used-badge")));
        Assert.False(await IsUsed(shot));
    }

    [Fact]
    public async Task MarksTheSelectionAsUsedAndThenUnused()
    {
        var first = await AddFile("shot1.png");
        var second = await AddFile("shot2.png");
        await Service<IMediaItemCommands>().SetUsed(first._id, true);
        var cut = Pool();
        cut.WaitForAssertion(() => Assert.Equal(2, TileNames(cut).Length));
        await Tile(cut, "shot1.png").ClickAsync(new MouseEventArgs());
        await Tile(cut, "shot2.png").ClickAsync(new MouseEventArgs { CtrlKey = true });

        // With two tiles selected, the menu label carries the count and acts on the whole
        // selection. This also covers the file that was already used.
        await RunAction(cut, "shot1.png", "Mark 2 as used");
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".vp-media-used-badge").Count));
        Assert.True(await IsUsed(second));

        await RunAction(cut, "shot2.png", "Mark 2 as unused");
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".vp-media-used-badge")));
        Assert.False(await IsUsed(first));
        Assert.False(await IsUsed(second));
    }

    [Fact]
    public async Task DeletesTheSelectedFilesAfterTheConfirmSayingWhereTheyAreUsed()
    {
        var first = await AddFile("shot1.png");
        await AddFile("shot2.png");
        await AddFile("keep.png");
        // The shot refers to the first file, so the delete confirm can say where it is used. Save
        // stores the storyboard before Pool renders.
        Storyboard.Keyframes.Add(new Keyframe { Sequence = 1, ImageMediaItemID = first._id });
        await Save();
        var cut = Pool();
        cut.WaitForAssertion(() => Assert.Equal(3, TileNames(cut).Length));
        await Tile(cut, "shot1.png").ClickAsync(new MouseEventArgs());
        await Tile(cut, "shot2.png").ClickAsync(new MouseEventArgs { CtrlKey = true });

        await cut.Find("#vp-media-delete").ClickAsync(new MouseEventArgs());
        cut.WaitForAssertion(() => Assert.Contains("Delete 2 files?", cut.Markup));
        // "Shot 1" follows from the keyframe's Sequence of 1.
        Assert.Equal("Used on Shot 1.", cut.Find("#vp-media-delete-uses").TextContent);

        await cut.Find("#vp-media-delete-confirm").ClickAsync(new MouseEventArgs());
        // After confirming, both files leave the grid and the disk, the dialog closes and the
        // selection is emptied.
        cut.WaitForAssertion(() => Assert.Equal(["keep.png"], TileNames(cut)));
        Assert.Empty(cut.FindAll("#vp-media-delete-confirm"));
        Assert.False(File.Exists(OnDisk("shot1.png")));
        Assert.False(File.Exists(OnDisk("shot2.png")));
        Assert.True(File.Exists(OnDisk("keep.png")));
        Assert.Empty(_selection);
    }

    [Fact]
    public async Task RevealsAFileAndTheEmptyFolderThroughTheHost()
    {
        var cut = Pool();
        // With nothing in the bin, the path link reveals the folder itself and shows its absolute
        // path.
        await cut.WaitForElement(".vp-path-link").ClickAsync(new MouseEventArgs());
        Assert.Equal(Path.Combine(FilesRoot, Storyboard.BinFolder), cut.Find(".vp-path-code").TextContent);

        await AddFile("shot1.png");
        await cut.Find("#vp-media-refresh").ClickAsync(new MouseEventArgs());
        cut.WaitForAssertion(() => Assert.Single(TileNames(cut)));
        await RunAction(cut, "shot1.png", "Reveal Folder");

        // The folder is revealed first, then the file, both as paths relative to the files root.
        // No alert is shown.
        Assert.Equal([Storyboard.BinFolder, InBin("shot1.png")], Revealed);
        Assert.Empty(cut.FindAll("[role=alert]"));
    }

    [Fact]
    public async Task AFolderOutsideTheFilesRootIsRefusedWithTheHostsMessage()
    {
        // The relative path climbs out of the files root, and the host's refusal message is shown
        // in a critical callout.
        Storyboard.BinFolder = "../elsewhere";
        await Save();
        var cut = Pool();

        await cut.WaitForElement(".vp-path-link").ClickAsync(new MouseEventArgs());

        cut.WaitForAssertion(() => Assert.Contains(
            "../elsewhere is not in the files folder, so it is not shown.",
            cut.Find(".vp-callout-critical").TextContent));
    }

    [Fact]
    public async Task WarnsWhenTheImagesComeFromMoreThanOneTool()
    {
        var first = await AddFile("shot1.png");
        var second = await AddFile("shot2.png");
        await Service<IMediaStyleStampCommands>().SetMadeWith(first._id, "Midjourney");
        await Service<IMediaStyleStampCommands>().SetMadeWith(second._id, "Flux");
        // The stamps are set through the service, so the media is reloaded before rendering so
        // that the workspace's media map carries them.
        await Handle().ReloadMedia();

        var cut = Pool();

        // The warning counts the distinct tools and lists them in alphabetical order.
        cut.WaitForAssertion(() => Assert.Equal(
            "Images here were made with 2 tools: Flux, Midjourney. Pictures from different tools rarely match.",
            cut.Find("#vp-media-tools-warning p").TextContent));
    }
}
