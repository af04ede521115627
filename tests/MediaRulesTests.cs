/*
 * Checks the media pool's rules in two ways: by rendering MediaPool and pressing its buttons, then
 * reading tile paths and message text, and by calling the static helpers MediaUsesLine,
 * StyleStamps, VideoToolNames and NaturalOrder directly. Pool renders the pool inside the
 * workspace harness for the harness's own storyboard, so files added with AddFile show up as tiles
 * once the pool has loaded. The rendered tests wait for a count or a message before pressing a
 * filter, so the press lands on a pool that already holds the file.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the media pool's jobs rest on: which files each filter shows, the line a delete
/// confirmation shows about where the files are used, how the tools files were made with are
/// named, and the natural order of file names.
/// </summary>
public sealed class MediaRulesTests : WorkspaceHarness
{
    /// <summary>
    /// Renders the pool owned by the harness's storyboard and pointed at that storyboard's bin
    /// folder, which is where AddFile puts the test's files.
    /// </summary>
    private IRenderedComponent<MediaPool> Pool() => RenderInWorkspace<MediaPool>(pool => pool
        .Add(p => p.OwnerKind, "Storyboard")
        .Add(p => p.OwnerID, Storyboard._id)
        .Add(p => p.BinFolder, Storyboard.BinFolder));

    /// <summary>
    /// Reads each tile's data-path attribute and keeps only the name part, so expected values are
    /// bare file names in tile order; the null-forgiving operator assumes every tile carries the
    /// attribute.
    /// </summary>
    private static string[] TileNames(IRenderedComponent<MediaPool> cut) =>
        [.. cut.FindAll("li.b3files-tile").Select(tile => RelativePath.Name(tile.GetAttribute("data-path")!))];

    /// <summary>
    /// Clicks the first button whose whole text equals the label; First throws when no button
    /// matches, which fails the test.
    /// </summary>
    private static Task Press(IRenderedComponent<MediaPool> cut, string label) =>
        cut.FindAll("button").First(button => button.TextContent == label).ClickAsync(new MouseEventArgs());

    /// <summary>
    /// Each row gives a file name, whether it is marked used, the filter pressed and whether its
    /// tile shows. Pictures, clips and sounds follow All, Used and Unused by their used mark but
    /// never show under Documents, the .pdf shows under neither All nor Used, and the .txt shows
    /// under Documents.
    /// </summary>
    [Theory]
    [InlineData("a.png", false, "All", true)]
    [InlineData("a.png", true, "Used", true)]
    [InlineData("a.png", false, "Used", false)]
    [InlineData("a.mp4", false, "Unused", true)]
    [InlineData("a.mp4", true, "Unused", false)]
    [InlineData("a.mp3", false, "All", true)]
    [InlineData("a.mp3", false, "Documents", false)]
    [InlineData("a.png", false, "Documents", false)]
    [InlineData("a.pdf", false, "All", false)]
    [InlineData("a.pdf", true, "Used", false)]
    [InlineData("a.txt", false, "Documents", true)]
    public async Task AFilterShowsMediaByUseAndDocumentsOnlyUnderDocuments(string name, bool isUsed, string filter, bool isShown)
    {
        // AddFile returns the media row made for the file, and SetUsed marks that row by its id.
        var row = await AddFile(name);
        await Service<IMediaItemCommands>().SetUsed(row._id, isUsed);
        var cut = Pool();
        // Waiting for the one-file count means the pool has loaded the row before the filter is
        // pressed; the count includes the file even in rows where the current view hides it.
        cut.WaitForAssertion(() => Assert.Contains("1 file", cut.Find(".b3files-count").TextContent));

        await Press(cut, filter);

        // An empty expected array means the filter leaves no tile at all.
        cut.WaitForAssertion(() => Assert.Equal(isShown ? [name] : [], TileNames(cut)));
    }

    [Fact]
    public async Task AFilterThatHidesEveryFileSaysSoAndOffersTheFilterThatShowsThem()
    {
        // A lone document is hidden by the default view, so the pool shows the no-match message
        // together with a button that leads to Documents.
        await AddFile("brief.pdf");
        var cut = Pool();
        cut.WaitForAssertion(() => Assert.Equal(
            "Only documents in this folder; they show under Documents. Show documents",
            cut.Find(".vp-media-no-match").TextContent));
        await Press(cut, "Show documents");
        cut.WaitForAssertion(() => Assert.Equal(["brief.pdf"], TileNames(cut)));

        await Press(cut, "Used");
        // Under Used, the message names that filter and offers Show all instead.
        cut.WaitForAssertion(() => Assert.Equal("No used files in this folder. Show all", cut.Find(".vp-media-no-match").TextContent));
        await Press(cut, "Show all");
        // All still hides the document, so the message goes back to the documents wording.
        cut.WaitForAssertion(() => Assert.Contains("Only documents", cut.Find(".vp-media-no-match").TextContent));
    }

    [Fact]
    public void TheUsesLineNamesEveryCardWithASlotHoldingTheFilesInBoardOrderThenTheStyleReference()
    {
        // Traced through the board: picture sits in shot 1's image, shot 5's card image, the first
        // character's starter, the Harbour Night view and the style reference; clip sits in shot
        // 2's end image, shot 4's asset, the raincoat variant and the lamp's reference.
        var picture = Guid.NewGuid();
        var clip = Guid.NewGuid();
        var storyboard = new Storyboard
        {
            Keyframes =
            [
                new Keyframe { Sequence = 1, ImageMediaItemID = picture },
                new Keyframe { Sequence = 2, EndImageMediaItemID = clip },
                new Keyframe { Sequence = 3 },
                new Keyframe { Sequence = 4, AssetMediaItemID = clip },
                new Keyframe { Sequence = 5, CardImageMediaItemID = picture },
            ],
            CharacterSheets =
            [
                new CharacterSheet { Name = "Anna", StarterMediaItemID = picture },
                new CharacterSheet { Name = "Ben", Variants = [new CharacterVariant { Outfit = "raincoat", MediaItemID = clip }] },
            ],
            Locations = [new Location { Name = "Harbour", Views = [new LocationView { Name = "Night", MediaItemID = picture }] }],
            Props = [new Prop { Name = "Lamp", ReferenceMediaItemID = clip, States = [new PropState { Name = "Lit", MediaItemID = Guid.NewGuid() }] }],
            BasePrompt = new BasePrompt { StyleReferenceMediaItemID = picture },
        };

        // Shots are named by sequence and shot 3 is skipped because it holds nothing. Characters
        // come next, then places, then props, and the style reference always comes last after
        // "and". The character whose outfit holds clip is named along with the outfit, and the
        // lamp's Lit state holds a fresh id, so it is left out.
        Assert.Equal(
            "Used on Shot 1, Shot 2, Shot 4, Shot 5, Anna, Ben, raincoat, Harbour · Night, Lamp and the style reference.",
            MediaUsesLine.For(storyboard, [picture, clip]));
    }

    [Fact]
    public void TheUsesLineNamesACardOnceAndIsNullWhenNothingHoldsTheFiles()
    {
        var picture = Guid.NewGuid();
        var end = Guid.NewGuid();
        var storyboard = new Storyboard
        {
            Keyframes = [new Keyframe { Sequence = 1, ImageMediaItemID = picture, EndImageMediaItemID = end }],
        };

        // Shot 1 holds both files in two slots yet is named once; an id nothing holds and an empty
        // list both give null rather than an empty line.
        Assert.Equal("Used on Shot 1.", MediaUsesLine.For(storyboard, [picture, end]));
        Assert.Null(MediaUsesLine.For(storyboard, [Guid.NewGuid()]));
        Assert.Null(MediaUsesLine.For(storyboard, []));
    }

    /// <summary>
    /// Builds a media row of the given kind; a null madeWith means no style stamp, and a given take
    /// kind adds a take aimed at a fresh target of that kind.
    /// </summary>
    private static MediaItem Made(FileKind kind, string? madeWith, TakeTargetKind? take = null) => new()
    {
        Kind = kind,
        StyleStamp = madeWith is null ? null : new StyleStamp("", null, madeWith),
        Take = take is { } target ? new MediaTake(new TakeTarget(target, Guid.NewGuid()), 1, null, null) : null,
    };

    [Fact]
    public void ImageToolsAreNamedOnceEachTrimmedInAlphabeticalOrderLeavingOutClips()
    {
        var rows = new[]
        {
            Made(FileKind.Image, " Midjourney "),
            Made(FileKind.Image, "MIDJOURNEY"),
            Made(FileKind.Image, "Flux"),
            Made(FileKind.Image, "dall-e"),
            Made(FileKind.Image, "  "),
            Made(FileKind.Image, null),
            Made(FileKind.Video, "Runway"),
        };

        // The padded and the upper-case spellings are trimmed and merged without regard to case,
        // and the first-seen spelling is kept. The blank and null tools drop out, the video row is
        // left out, and sorting ignores case, which is why the lower-case name comes first.
        Assert.Equal(["dall-e", "Flux", "Midjourney"], StyleStamps.ToolNames(rows));
    }

    [Fact]
    public void VideoToolsComeFromTheShotsTheBasePromptAndTheStoryboardsOwnClips()
    {
        var storyboard = new Storyboard
        {
            Keyframes = [new Keyframe { VideoMadeWith = "Veo" }, new Keyframe { VideoMadeWith = " kling " }, new Keyframe()],
            BasePrompt = new BasePrompt { VideoMadeWith = "Runway" },
        };
        var media = new[]
        {
            Made(FileKind.Video, "veo", TakeTargetKind.BaseClip),
            Made(FileKind.Video, "Sora", TakeTargetKind.BaseClip),
            Made(FileKind.Video, "Pika", TakeTargetKind.Keyframe),
            Made(FileKind.Image, "Luma", TakeTargetKind.BaseClip),
            Made(FileKind.Video, null, TakeTargetKind.BaseClip),
        };

        // Tools named on shots and on the base prompt always count. Among the media rows, only
        // video rows whose take aims at a base clip count, so the keyframe take, the image row and
        // the row without a tool drop out. The lower-case media repeat merges into the shot's
        // spelling, and the padded shot name is trimmed.
        Assert.Equal(["kling", "Runway", "Sora", "Veo"], VideoToolNames.Of(storyboard, media));
    }

    /// <summary>
    /// The base prompt has style ink and a set reference. An unstamped file is never earlier, a
    /// stamp matching both the style and the reference is current, and a difference in either one
    /// makes the file earlier.
    /// </summary>
    [Theory]
    [InlineData(false, "watercolour", false, false)]
    [InlineData(true, "ink", true, false)]
    [InlineData(true, "watercolour", true, true)]
    [InlineData(true, "ink", false, true)]
    public void AFileIsOfAnEarlierStyleWhenItsStampNamesAnotherStyleOrReference(bool isStamped, string stampedStyle, bool isSameReference, bool isEarlier)
    {
        var reference = Guid.NewGuid();
        var storyboard = new Storyboard { BasePrompt = new BasePrompt { Style = "ink", StyleReferenceMediaItemID = reference } };
        var row = new MediaItem
        {
            StyleStamp = isStamped ? new StyleStamp(stampedStyle, isSameReference ? reference : Guid.NewGuid(), "Flux") : null,
        };

        Assert.Equal(isEarlier, StyleStamps.IsMadeWithEarlierStyle(row, storyboard));
    }

    /// <summary>
    /// Digit runs compare by value, even beyond a 64-bit integer as the twenty-digit row shows.
    /// Case is ignored, leading zeros do not count, a name that is a prefix of another sorts first,
    /// and null sorts before any text.
    /// </summary>
    [Theory]
    [InlineData("media2.mp4", "media10.mp4", -1)]
    [InlineData("x99999999999999999999", "x100000000000000000000", -1)]
    [InlineData("Shot.png", "shot.png", 0)]
    [InlineData("a007", "a7", 0)]
    [InlineData("clip", "clip2", -1)]
    [InlineData("b1", "a2", 1)]
    [InlineData(null, "a", -1)]
    public void NaturalOrderTakesNumbersAsNumbersAndIgnoresCase(string? left, string? right, int sign)
    {
        // Only the sign is compared, since a comparer may return any magnitude; the reversed call
        // checks that swapping the arguments flips the result.
        Assert.Equal(sign, Math.Sign(NaturalOrder.Instance.Compare(left, right)));
        Assert.Equal(-sign, Math.Sign(NaturalOrder.Instance.Compare(right, left)));
    }
}
