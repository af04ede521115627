/*
 * Tests check the rules behind take jobs. ExpectedTakeFile names and numbers the next take and
 * matches a listed file to it. PieceFileNames names pictures that have no slot, TakeLinker ties a
 * chosen row to its record's slot, and ImageSendPlanner and ClipSendPlanner reserve names for
 * sends. The constructor stores a storyboard with one character sheet and one shot, and Anna and
 * Shot read them back from the workspace copy. RowAt builds rows in memory for the naming rules,
 * while AddFile and WriteUnlisted put files under FilesRoot for the linker and planners. Paths
 * given to the "taken" predicates include Bin; names returned do not.
 */
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the take jobs rest on: how takes are named, how a take is linked to its record over
/// the host's stores, and how sends hold the names their results will arrive under.
/// </summary>
public sealed class TakeRulesTests : WorkspaceHarness
{
    /// <summary>
    /// Every media path sits under this folder, and the names the rules return are relative to it.
    /// </summary>
    private const string Bin = "presentations/p-001";

    public TakeRulesTests()
    {
        Storyboard.CharacterSheets.Add(new CharacterSheet { Name = "Anna", PanelPrompt = "Three panels of Anna." });
        Storyboard.Keyframes.Add(new Keyframe { Sequence = 1, DurationSeconds = 5, Prompt = "Anna waves." });
        // A constructor cannot await, so the save is waited on synchronously.
        Save().GetAwaiter().GetResult();
    }

    /// <summary>Anna's sheet in the storyboard as the workspace holds it now.</summary>
    private CharacterSheet Anna => Storyboard.CharacterSheets.Single();

    /// <summary>Shot 1 in the storyboard as the workspace holds it now.</summary>
    private Keyframe Shot => Storyboard.Keyframes.Single();

    private TakeTarget AnnaTarget => new(TakeTargetKind.Character, Anna._id);

    /// <summary>
    /// Rows built here are never stored; Kind comes from the file's extension.
    /// </summary>
    private static MediaItem RowAt(string pathInBin, MediaTake? take = null, bool isMissing = false) => new()
    {
        RelativePath = $"{Bin}/{pathInBin}",
        Kind = FileKindByExtension.Of(pathInBin),
        Take = take,
        IsMissing = isMissing,
    };

    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    private async Task<MediaItem> Row(Guid id) => (await Service<IMediaItemQueries>().ByID(id))!;

    /// <summary>
    /// A new linker on each call, built from the harness's services and workspace handle.
    /// </summary>
    private TakeLinker Linker() => new(Service<IFileCommands>(), Service<IFileQueries>(), Service<IMediaItemQueries>(),
        Service<IMediaTakeCommands>(), Service<IMediaStyleStampCommands>(), Service<IMediaOverlayReconciler>(), Handle(),
        Service<IErrorLogger>());

    /// <summary>Writes a file under the bin folder without listing it in the media list.</summary>
    private void WriteUnlisted(string pathInBin)
    {
        // Writes a real file under FilesRoot but adds no media row, so only a disk check or RowFor
        // can see it.
        var full = Path.Combine(FilesRoot, Bin, pathInBin);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, "picture");
    }

    // --- Take names ---------------------------------------------------------------

    [Fact]
    public void NamesATakeAfterItsShotOrRecordAndNoneForARecordGone()
    {
        var variant = new CharacterVariant { Outfit = "Red coat" };
        var view = new LocationView { Name = "By the window" };
        var state = new PropState { Name = "Broken" };
        var lamp = new Prop { Name = "Brass lamp", States = [state] };
        var unnamed = new Prop();
        var harbour = new Location { Name = "Harbour at dusk", Views = [view] };
        Anna.Variants.Add(variant);
        Storyboard.Locations.Add(harbour);
        Storyboard.Props.AddRange([lamp, unnamed]);

        // No rows and nothing taken, so each call gives take 1 of its target.
        string? NameOf(TakeTargetKind kind, Guid id) => ExpectedTakeFile.Name(Storyboard, new TakeTarget(kind, id), [], _ => false);

        // Shot names use the shot's Sequence; the three keyframe kinds differ in word and
        // extension.
        Assert.Equal("generated/shot-1-clip-take-1.mp4", NameOf(TakeTargetKind.Keyframe, Shot._id));
        Assert.Equal("generated/shot-1-start-take-1.png", NameOf(TakeTargetKind.KeyframeImage, Shot._id));
        Assert.Equal("generated/shot-1-video-take-1.mp4", NameOf(TakeTargetKind.KeyframeVideo, Shot._id));
        Assert.Equal("generated/character-anna-sheet-take-1.png", NameOf(TakeTargetKind.Character, Anna._id));
        Assert.Equal("generated/location-harbour-at-dusk-take-1.png", NameOf(TakeTargetKind.Place, harbour._id));
        Assert.Equal("generated/prop-brass-lamp-take-1.png", NameOf(TakeTargetKind.Thing, lamp._id));
        // A prop with no name falls back to the first 8 hex digits of its id.
        Assert.Equal($"generated/prop-{unnamed._id.ToString("N")[..8]}-take-1.png", NameOf(TakeTargetKind.Thing, unnamed._id));
        // A variant, view or state is named after its owner and then its own name, lowercased,
        // with spaces turned to hyphens.
        Assert.Equal("generated/character-anna-red-coat-take-1.png", NameOf(TakeTargetKind.Picture, variant._id));
        Assert.Equal("generated/location-harbour-at-dusk-by-the-window-take-1.png", NameOf(TakeTargetKind.Picture, view._id));
        Assert.Equal("generated/prop-brass-lamp-broken-take-1.png", NameOf(TakeTargetKind.Picture, state._id));
        // A record not on the storyboard gets no name, and so does the BaseClip kind.
        Assert.Null(NameOf(TakeTargetKind.Thing, Guid.NewGuid()));
        Assert.Null(NameOf(TakeTargetKind.BaseClip, Storyboard._id));
    }

    [Fact]
    public void TheNextTakeIsNumberedPastTheHighestOfItsOwnAndSkipsTakenNames()
    {
        // The character has takes 1 and 3; take 7 belongs to the shot and does not count.
        MediaItem[] rows =
        [
            RowAt("generated/a.png", new MediaTake(AnnaTarget, 1, null, null)),
            RowAt("generated/b.png", new MediaTake(AnnaTarget, 3, null, null)),
            RowAt("generated/c.mp4", new MediaTake(new TakeTarget(TakeTargetKind.Keyframe, Shot._id), 7, null, null)),
        ];

        // Highest own take is 3, so the next is 4; the gap at 2 is not filled.
        Assert.Equal(new ReservedTake("generated/character-anna-sheet-take-4.png", 4),
            ExpectedTakeFile.Reserve(Storyboard, AnnaTarget, rows, _ => false));
        // With take 4 already on disk the rule skips to 5; the predicate sees the path with Bin in
        // front.
        Assert.Equal(new ReservedTake("generated/character-anna-sheet-take-5.png", 5),
            ExpectedTakeFile.Reserve(Storyboard, AnnaTarget, rows, path => path == $"{Bin}/generated/character-anna-sheet-take-4.png"));
    }

    [Fact]
    public void AHandedOutNameStandsUntilItsFileIsTakenOrSpent()
    {
        // A name handed out earlier, held in a mark on the storyboard.
        Storyboard.NextStepMarks.Add(new NextStepMark { Target = AnnaTarget, ExpectedFileName = "generated/anna-special.png" });
        const string next = "generated/character-anna-sheet-take-1.png";

        // A listed row under that name with no take yet keeps the name standing.
        Assert.Equal("generated/anna-special.png", ExpectedTakeFile.Name(Storyboard, AnnaTarget, [RowAt("generated/anna-special.png")], _ => false));
        // A file on disk under that name with no row counts as taken, so the numbered name is used
        // instead.
        Assert.Equal(next, ExpectedTakeFile.Name(Storyboard, AnnaTarget, [], path => path == $"{Bin}/generated/anna-special.png"));
        var spent = RowAt("generated/anna-special.png", new MediaTake(new TakeTarget(TakeTargetKind.Keyframe, Shot._id), 1, null, null));
        // A row under that name that is already a take of the shot is spent, so the numbered name
        // is used again.
        Assert.Equal(next, ExpectedTakeFile.Name(Storyboard, AnnaTarget, [spent], _ => false));
    }

    [Fact]
    public void FindsTheListedFileUnderTheExpectedNameUnlessItIsLinkedOrGone()
    {
        // The file name differs from the expected one only in case, and it still matches.
        var found = RowAt("generated/CHARACTER-anna-sheet-take-1.png");

        // Returns the very row from the list, skipping rows under other names.
        Assert.Same(found, ExpectedTakeFile.Match(Storyboard, AnnaTarget, [RowAt("generated/other.png"), found]));
        // A row marked missing is never matched.
        Assert.Null(ExpectedTakeFile.Match(Storyboard, AnnaTarget, [RowAt("generated/character-anna-sheet-take-1.png", isMissing: true)]));
        Anna.ReferenceMediaItemID = found._id;
        // Once the sheet points at the row, the row no longer counts as found.
        Assert.Null(ExpectedTakeFile.Match(Storyboard, AnnaTarget, [found]));
    }

    [Fact]
    public void NamesAPiecesPictureAfterItsShotAndTitleCountingUpWhereTaken()
    {
        string[] taken = [$"{Bin}/generated/shot-1-anna-waves.png", $"{Bin}/generated/shot-1-anna-waves-2.png"];

        // The title is trimmed, stripped of punctuation, lowercased and hyphenated, then put after
        // "shot-" and the sequence.
        Assert.Equal("generated/shot-1-anna-waves.png",
            PieceFileNames.Expected(Storyboard, Shot, new SeparatePrompt { Title = "  Anna, waves! " }, _ => false));
        // The plain name and "-2" are both taken, so the count reaches "-3".
        Assert.Equal("generated/shot-1-anna-waves-3.png",
            PieceFileNames.Expected(Storyboard, Shot, new SeparatePrompt { Title = "Anna waves" }, taken.Contains));
        // A title with no letters or digits falls back to "piece".
        Assert.Equal("generated/shot-1-piece.png",
            PieceFileNames.Expected(Storyboard, Shot, new SeparatePrompt { Title = "—" }, _ => false));
    }

    // --- Take linking -------------------------------------------------------------

    [Fact]
    public async Task LinkingPointsTheSlotAtTheRowRecordsTheNextTakeAndStampsTheStyle()
    {
        Storyboard.BasePrompt.Style = "Ink and wash";
        await Save();
        var earlier = await AddFile("generated/anna-first.png");
        // An earlier row is already take 1 of the character, with a note.
        await Service<IMediaTakeCommands>().SetTake(earlier._id, new MediaTake(AnnaTarget, 1, "too dark", null));
        var row = await AddFile("generated/anna-second.png");

        await Linker().Link(AnnaTarget, row);

        Assert.Equal(row._id, (await Saved()).CharacterSheets.Single().ReferenceMediaItemID);
        var linked = await Row(row._id);
        // The linked row becomes take 2, one past the earlier take, and starts with no note.
        Assert.Equal(new MediaTake(AnnaTarget, 2, null, null), linked.Take);
        // The stamp carries the style saved on the base prompt at the time of linking.
        Assert.Equal(new StyleStamp("Ink and wash", null, null), linked.StyleStamp);
        // The harness's media copy gets the same take, not only the stored row.
        Assert.Equal(linked.Take, Media[row._id].Take);
    }

    [Fact]
    public async Task LinkingARowThatIsAlreadyATakeOfTheRecordKeepsItsTake()
    {
        var row = await AddFile("generated/anna-first.png");
        var take = new MediaTake(AnnaTarget, 1, "too dark", null);
        await Service<IMediaTakeCommands>().SetTake(row._id, take);
        await Handle().ReloadMedia();

        await Linker().Link(AnnaTarget, Media[row._id]);

        Assert.Equal(row._id, (await Saved()).CharacterSheets.Single().ReferenceMediaItemID);
        // A row already a take of this record keeps its number and note when linked again.
        Assert.Equal(take, (await Row(row._id)).Take);
    }

    [Fact]
    public async Task LinkingAShotsStartImageSavesTheShot()
    {
        var row = await AddFile("generated/start.png");

        await Linker().Link(new TakeTarget(TakeTargetKind.KeyframeImage, Shot._id), row);

        // A start-image link fills the shot's image slot and stamps the shot's prompt text as the
        // picture's stamp.
        Assert.Equal(row._id, (await Saved()).Keyframes.Single().ImageMediaItemID);
        Assert.Equal("Anna waves.", (await Saved()).Keyframes.Single().PictureStamp?.Texts.Single().Text);
        Assert.Equal(1, (await Row(row._id)).Take?.Number);
    }

    [Fact]
    public async Task AShotMadeFromAnothersFrameTriesAgainWithItsFramePromptAndWithNoneWhileThatWaits()
    {
        var source = Shot;
        source.ImageMediaItemID = (await AddFile("generated/start.png"))._id;
        // The new shot is made from the first shot's frame, which has a start image.
        var next = new Keyframe { Sequence = 2, DurationSeconds = 5, Prompt = "Anna sits.", MadeFromKeyframeID = source._id };
        Storyboard.Keyframes.Add(next);
        var target = new TakeTarget(TakeTargetKind.KeyframeImage, next._id);

        // With no change from the source written yet, there is no retry prompt.
        Assert.Null(TakePrompts.For(Storyboard, target, Media.Values, null));
        next.ChangeFromSource = "she sits down";
        var retry = TakePrompts.For(Storyboard, target, Media.Values, null)!;

        // The prompt tells the tool to edit the source frame, naming its file, and to make only
        // the written change.
        Assert.StartsWith("Edit the first attached image (start.png).\nChange only this: she sits down.", retry.Text);
        // The only reference attached is the source shot's image.
        Assert.Equal([source.ImageMediaItemID!.Value], retry.References.Select(reference => reference.MediaItemID));
    }

    [Fact]
    public async Task RefusesAClipForAnImageSlotAndARecordNoLongerThere()
    {
        var clip = await AddFile("generated/anna.mp4");
        var picture = await AddFile("generated/anna.png");

        var notAnImage = await Assert.ThrowsAsync<InvalidOperationException>(() => Linker().Link(AnnaTarget, clip));
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Linker().Link(new TakeTarget(TakeTargetKind.Thing, Guid.NewGuid()), picture));

        // A clip cannot fill an image slot, and a target whose record is gone is refused.
        Assert.Equal("Only an image can be linked here.", notAnImage.Message);
        Assert.Equal("The record this result is for is no longer on the storyboard.", gone.Message);
        // Both refusals leave everything as it was: the sheet has no image and no row has a take.
        Assert.Null((await Saved()).CharacterSheets.Single().ReferenceMediaItemID);
        Assert.All(await Service<IMediaItemQueries>().UnderFolder(Bin), row => Assert.Null(row.Take));
    }

    [Fact]
    public async Task ExpectingHandsOutTheFirstNameNoClaimedFileHoldsOnceAndDropsMarksOfRecordsGone()
    {
        var lamp = new Prop { Name = "Lamp" };
        Storyboard.Props.Add(lamp);
        // A mark for a prop that is not on the storyboard, which Expect should drop.
        Storyboard.NextStepMarks.Add(new NextStepMark { Target = new TakeTarget(TakeTargetKind.Thing, Guid.NewGuid()), ExpectedFileName = "generated/x.png" });
        await Save();
        var claimed = await AddFile("generated/character-anna-sheet-take-1.png");
        var handedOut = await AddFile("generated/character-anna-sheet-take-2.png");
        // The lamp claims the take-1 file, so that name is not free.
        Storyboard.Props.Single().ReferenceMediaItemID = claimed._id;
        await Save();

        // Hands out take 2, the first name no claimed file holds.
        await Linker().Expect(AnnaTarget);
        // The handed-out file is then made a take of the shot before the second Expect.
        await Service<IMediaTakeCommands>().SetTake(handedOut._id, new MediaTake(new TakeTarget(TakeTargetKind.Keyframe, Shot._id), 1, null, null));
        await Handle().ReloadMedia();
        await Linker().Expect(AnnaTarget);

        // The one mark left belongs to the character and still holds take 2, and the mark for the
        // missing prop is gone.
        var mark = Assert.Single((await Saved()).NextStepMarks);
        Assert.Equal(AnnaTarget, mark.Target);
        Assert.Equal("generated/character-anna-sheet-take-2.png", mark.ExpectedFileName);
    }

    [Fact]
    public async Task APickedFileNotYetListedIsListedBeforeItIsAnswered()
    {
        WriteUnlisted("generated/new.png");

        // The picked file had no row; RowFor lists it first and returns the new image row.
        var row = await Linker().RowFor($"{Bin}/generated/new.png");

        Assert.Equal(FileKind.Image, row?.Kind);
        Assert.Equal(row?._id, (await Service<IMediaItemQueries>().ByRelativePath($"{Bin}/generated/new.png"))?._id);
    }

    // --- Send plans ---------------------------------------------------------------

    [Fact]
    public async Task SendsNotYetSavedHoldDifferentNamesPastTheFilesAlreadyThere()
    {
        // Take 1 exists on disk only, so planning must skip it.
        WriteUnlisted("generated/character-anna-sheet-take-1.png");
        var planner = Service<ImageSendPlanner>();
        var record = PromptRecords.Of(Storyboard, AnnaTarget)!;

        // Nothing is saved by planning, yet each plan holds its name for later plans.
        var first = await planner.Plan(Storyboard, [], "Three panels of Anna.", record, AnnaTarget, null, []);
        // A second plan, from the service resolved again, gets take 3, so the first plan's hold is
        // seen.
        var second = await Service<ImageSendPlanner>().Plan(Storyboard, [], "Three panels of Anna.", record, AnnaTarget, null, []);
        // Two further takes follow past the held ones: 4 and 5.
        var further = await planner.PlanFurtherTakes(Storyboard, [], AnnaTarget, 2);

        Assert.Equal(("generated/character-anna-sheet-take-2.png", 2, AnnaTarget), (first.SaveAs, first.TakeNumber, first.Target));
        Assert.Equal(("generated/character-anna-sheet-take-3.png", 3), (second.SaveAs, second.TakeNumber));
        Assert.Equal([4, 5], further.Select(take => take.Number));
    }

    [Fact]
    public async Task APictureWithNoSlotIsNamedAfterItsPieceAndNeedsOne()
    {
        var planner = Service<ImageSendPlanner>();
        var record = PromptRecords.Shot(Shot);
        var piece = new ShotPiece(Shot, new SeparatePrompt { Title = "Anna" });

        // With no target, the name comes from the piece, and the take number is 0.
        var first = await planner.Plan(Storyboard, [], "Anna alone.", record, null, piece, []);
        var second = await planner.Plan(Storyboard, [], "Anna alone.", record, null, piece, []);
        // Without a target, a piece is required; a target whose record is gone is refused even
        // with a piece.
        var noPiece = await Assert.ThrowsAsync<InvalidOperationException>(
            () => planner.Plan(Storyboard, [], "Anna alone.", record, null, null, []));
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(
            () => planner.Plan(Storyboard, [], "A lamp.", record, new TakeTarget(TakeTargetKind.Thing, Guid.NewGuid()), piece, []));

        Assert.Equal(("generated/shot-1-anna.png", 0, (TakeTarget?)null), (first.SaveAs, first.TakeNumber, first.Target));
        // The second plan for the same piece counts up to "-2".
        Assert.Equal("generated/shot-1-anna-2.png", second.SaveAs);
        Assert.Equal("A picture with no slot needs the shot piece it is for.", noPiece.Message);
        Assert.Equal("The record this image is for is no longer on the storyboard.", gone.Message);
    }

    [Fact]
    public async Task AClipLosesItsSoundWordingAndACappedDraftRunHoldsANameForEveryTake()
    {
        Storyboard.BasePrompt = new BasePrompt { AutomaticMode = true, MaxDrafts = 2, TakesPerDraft = 2, VideoMadeWith = " Veo ", HeadroomPercent = 20 };
        var start = await AddFile("generated/shot-1-start.png");
        Shot.ImageMediaItemID = start._id;
        Shot.ClipQuality = ClipQuality.Draft;

        // The prompt ends in a sound tail, and two sounds were removed in an earlier send.
        var send = await Service<ClipSendPlanner>().Plan(Storyboard, [.. Media.Values],
            "Anna waves at the harbour. SFX: Gulls, waves.", Shot, soundRemovedEarlier: ["gulls", "wind"]);

        // The sound part is cut from the prompt.
        Assert.Equal("Anna waves at the harbour.", send.Prompt);
        // The earlier sounds come first, then the new ones lowercased, with "gulls" not repeated.
        Assert.Equal(["gulls", "wind", "waves"], send.SoundRemoved);
        Assert.Equal(("generated/shot-1-clip-take-1.mp4", 1), (send.SaveAs, send.TakeNumber));
        // Two drafts of two takes make four names: the first and three further ones.
        Assert.Equal([2, 3, 4], send.FurtherTakes!.Select(take => take.Number));
        Assert.Equal((ClipQuality.Draft, (int?)2, 2), (send.Quality, send.MaxDrafts, send.TakesPerDraft));
        // The tool name is trimmed; seconds are 5 with 20% headroom, 5 × 1.2 = 6.0.
        Assert.Equal(("Veo", 6.0), (send.MadeWith, send.Seconds));
        // The start frame is taken from the shot's image row.
        Assert.Equal(new ImagePromptReference(start._id, start.RelativePath, "shot-1-start.png"), send.StartFrame);
        Assert.Empty(send.MissingFrames);
    }

    [Fact]
    public async Task MakingADraftFullBuildsOnItsTaskAndSaysWhenItsWindowHasPassed()
    {
        Storyboard.BasePrompt = new BasePrompt { AutomaticMode = true, MaxDrafts = 3 };
        Shot.ClipQuality = ClipQuality.Draft;
        // A draft take made eight days before now, holding the task it came from.
        var draft = RowAt("generated/shot-1-clip-take-1.mp4",
            new MediaTake(new TakeTarget(TakeTargetKind.Keyframe, Shot._id), 1, null, Time.GetUtcNow().AddDays(-8))
            {
                IsDraft = true,
                GenerationTaskID = "task-7",
            });

        // Planning with the draft passed in builds on that draft.
        var send = await Service<ClipSendPlanner>().Plan(Storyboard, [draft], "Anna waves.", Shot, draft);

        // The upgrade names the draft's task, and the flag is true for this eight-day-old draft.
        Assert.Equal(new DraftUpgrade("task-7", true), send.Upgrade);
        // Full quality with no draft cap and no further names, and the new file is take 2.
        Assert.Equal((ClipQuality.Full, (int?)null, (IReadOnlyList<ReservedTake>?)null), (send.Quality, send.MaxDrafts, send.FurtherTakes));
        Assert.Equal("generated/shot-1-clip-take-2.mp4", send.SaveAs);
    }

    [Fact]
    public async Task AFrameWhoseFileIsGoneIsNamedAndHoldsBackTheFurtherNames()
    {
        Storyboard.BasePrompt = new BasePrompt { AutomaticMode = true, MaxDrafts = 2 };
        // The shot's start image points at a row whose file is missing.
        var gone = RowAt("generated/shot-1-start.png", isMissing: true);
        Shot.ImageMediaItemID = gone._id;
        Shot.ClipQuality = ClipQuality.Draft;

        var send = await Service<ClipSendPlanner>().Plan(Storyboard, [gone], "Anna waves.", Shot);

        // The missing frame is reported by its role and file name; no start frame is given and no
        // further names are held.
        Assert.Equal([new MissingFrame("Start", "shot-1-start.png")], send.MissingFrames);
        Assert.Null(send.StartFrame);
        Assert.Null(send.FurtherTakes);
    }
}
