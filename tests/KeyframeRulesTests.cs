/*
 * Tests the Storyboard tab's rules. KeyframeRequirements.Of turns a storyboard, a shot and an
 * optional media list into an ordered list of requirements, and ShotSections groups them into
 * screen sections and picks the section to open. RunningTime formats and sums shot lengths,
 * AnimaticApprovalRules and AnimaticState snapshot an approved cut and report what changed since,
 * and KeyframeCardPicture chooses the image a shot's card shows. The helpers build media rows and
 * readiness objects, so each test can compare whole ordered lists of tuples in one assertion.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the Storyboard tab rests on: what a shot needs before it is ready, the running time,
/// the animatic's approval and how it goes out of date, and the picture a shot's card shows.
/// </summary>
public sealed class KeyframeRulesTests
{
    /// <summary>
    /// Every row sits under the same presentation folder. Kind comes from the extension, so ".png"
    /// versus ".mp4" decides whether a row can stand in for a clip.
    /// </summary>
    private static MediaItem Row(string path, bool isMissing = false) => new()
    {
        RelativePath = "presentations/p-001/" + path,
        Kind = FileKindByExtension.Of(path),
        IsMissing = isMissing,
    };

    /// <summary>
    /// Keyed by _id because the card-picture rules look files up in a dictionary rather than a
    /// list.
    /// </summary>
    private static Dictionary<Guid, MediaItem> ByID(params MediaItem[] items) => items.ToDictionary(item => item._id);

    /// <summary>
    /// Flattens each requirement to its kind and whether it is met, so the order and outcome of the
    /// whole list can be checked at once.
    /// </summary>
    private static (KeyframeRequirementKind, bool)[] Needs(KeyframeReadiness readiness) =>
        [.. readiness.Requirements.Select(requirement => (requirement.Kind, requirement.IsMet))];

    // ── what a shot needs ──

    [Fact]
    public void AGeneratedShotNeedsWhoAndWhereWhatItShowsAStartImageHowItMovesAClipAndNarration()
    {
        var sheetPicture = Row("characters/dez.png");
        var backdrop = Row("locations/kitchen.png");
        var still = Row("shots/dez.png");
        var clip = Row("clips/dez.mp4");
        // The names are padded with spaces on purpose: the assertion on subject names expects them
        // trimmed to "Dez" and "Kitchen".
        var dez = new CharacterSheet { Name = " Dez ", ReferenceMediaItemID = sheetPicture._id };
        var kitchen = new Location { Name = " Kitchen ", ReferenceMediaItemID = backdrop._id };
        var storyboard = new Storyboard { CharacterSheets = [dez], Locations = [kitchen] };
        var shot = new Keyframe
        {
            Characters = [new KeyframeCharacter(dez._id)], LocationID = kitchen._id, Prompt = "Dez waves.",
            ImageMediaItemID = still._id, Motion = "Dez turns.", AssetMediaItemID = clip._id, Narration = "Hello.",
        };

        // With every slot filled and every file present, all eight requirements of a generated
        // shot are expected, in the fixed order listed below.
        var ready = KeyframeRequirements.Of(storyboard, shot, [sheetPicture, backdrop, still, clip]);

        Assert.Equal(
            [
                (KeyframeRequirementKind.WhoIsOnScreen, true), (KeyframeRequirementKind.Character, true),
                (KeyframeRequirementKind.Location, true), (KeyframeRequirementKind.StartPrompt, true),
                (KeyframeRequirementKind.StartImage, true), (KeyframeRequirementKind.VideoPrompt, true),
                (KeyframeRequirementKind.Video, true), (KeyframeRequirementKind.Voice, true),
            ],
            Needs(ready));
        // Skip(1) steps past WhoIsOnScreen; the Character and Location requirements carry their
        // subject's id and trimmed name.
        Assert.Equal([(dez._id, "Dez"), (kitchen._id, "Kitchen")],
            ready.Requirements.Skip(1).Take(2).Select(requirement => (requirement.SubjectID, requirement.SubjectName)));
        Assert.True(ready.IsReady);
        Assert.Null(ready.FirstMissing);

        // A start image gone from disk and an image in place of the clip meet nothing.
        var stillGone = Row("shots/dez.png", isMissing: true);
        // A ".png" put in the clip slot is an image, so the Video requirement is expected to stay
        // unmet.
        var notAClip = Row("clips/dez.png");
        shot.ImageMediaItemID = stillGone._id;
        shot.AssetMediaItemID = notAClip._id;
        // Whitespace-only motion and narration count as not written.
        shot.Motion = " ";
        shot.Narration = " ";

        var lacking = KeyframeRequirements.Of(storyboard, shot, [sheetPicture, backdrop, stillGone, notAClip]);

        // Expected: the four who, where and prompt requirements stay met, while the start image,
        // motion, clip and narration do not.
        Assert.Equal([true, true, true, true, false, false, false, false], lacking.Requirements.Select(requirement => requirement.IsMet));
        Assert.Equal((4, false), (lacking.MetCount, lacking.IsReady));
        // FirstMissing is the earliest unmet requirement in list order, here the start image at
        // index 4.
        Assert.Equal("Pick or make the start image", lacking.FirstMissing!.ToMeet);
        Assert.Equal(["Write how the shot moves", "Make or link the clip", "Write the narration"],
            lacking.Requirements.Skip(5).Select(requirement => requirement.ToMeet));
    }

    [Fact]
    public void ASuppliedShotNeedsItsFileOfAnyKindAndNarrationAndAnyOtherAStartImageToo()
    {
        var still = Row("shots/dez.png");
        var supplied = Row("shots/dez-final.png");
        var shot = new Keyframe
        {
            Making = KeyframeMaking.GeminiVideo, ImageMediaItemID = still._id, AssetMediaItemID = supplied._id, Narration = "Hello.",
        };

        // A GeminiVideo shot is expected to need only a start image, a linked file of any kind (a
        // ".png" meets it) and narration: no who, where or prompts.
        var ready = KeyframeRequirements.Of(new Storyboard(), shot, [still, supplied]);

        Assert.Equal(
            [(KeyframeRequirementKind.StartImage, true), (KeyframeRequirementKind.LinkedFile, true), (KeyframeRequirementKind.Voice, true)],
            Needs(ready));

        // Switching to Supplied drops the start image need, leaving the linked file and the voice.
        shot.Making = KeyframeMaking.Supplied;
        shot.AssetMediaItemID = null;
        var suppliedShot = KeyframeRequirements.Of(new Storyboard(), shot, [still]);

        Assert.Equal([(KeyframeRequirementKind.LinkedFile, false), (KeyframeRequirementKind.Voice, true)], Needs(suppliedShot));
        Assert.Equal("Link the shot's file", suppliedShot.FirstMissing!.ToMeet);
    }

    [Fact]
    public void WhoAndWhereAskForEachPictureAndALinkToAnythingDeletedIsBroken()
    {
        var outfitPicture = Row("characters/dez-coat.png");
        var coat = new CharacterVariant { Outfit = "Coat", MediaItemID = outfitPicture._id };
        var dez = new CharacterSheet { Name = "Dez", Variants = [coat] };
        var night = new LocationView { Name = "Night" };
        var kitchen = new Location { Name = "Kitchen", Views = [night] };
        var storyboard = new Storyboard { CharacterSheets = [dez], Locations = [kitchen] };
        // Fresh ids that are in no storyboard list stand for a character and a prop that were
        // deleted.
        var (goneSheet, goneProp) = (Guid.NewGuid(), Guid.NewGuid());
        var crowded = new Keyframe
        {
            Characters = [new KeyframeCharacter(dez._id), new KeyframeCharacter(dez._id, coat._id), new KeyframeCharacter(goneSheet)],
            Props = [new KeyframeProp(goneProp)], LocationID = kitchen._id, LocationViewID = night._id,
        };

        // Take(6) keeps just the who and where part of the list.
        var needs = KeyframeRequirements.Of(storyboard, crowded, [outfitPicture]).Requirements.Take(6)
            .Select(need => (need.Kind, need.SubjectID, need.IsMet, need.IsBrokenLink, need.ToMeet));

        // Expected: Dez with no sheet picture is unmet. Dez in Coat is met through the variant's
        // picture. The dangling character and prop are broken links, and a chosen view is named
        // "Location · View" and needs its own image.
        Assert.Equal(
            [
                (KeyframeRequirementKind.WhoIsOnScreen, Guid.Empty, true, false, "Say who is on screen"),
                (KeyframeRequirementKind.Character, dez._id, false, false, "Make or link the sheet for Dez"),
                (KeyframeRequirementKind.Character, dez._id, true, false, "Make or link the picture of Dez in Coat"),
                (KeyframeRequirementKind.CharacterLink, goneSheet, false, true, "Take out the character that was deleted"),
                (KeyframeRequirementKind.PropLink, goneProp, false, true, "Take out the prop that was deleted"),
                (KeyframeRequirementKind.LocationView, night._id, false, false, "Make or link the image of Kitchen · Night"),
            ],
            needs);

        // No one on screen asks for no one's picture; a view that is gone leaves the location's own image to need.
        crowded.NoOneOnScreen = true;
        // With NoOneOnScreen set, the who need is met and no character needs follow. A view id
        // that is not found falls back to the location's own image, unmet here since the kitchen
        // has none.
        crowded.Props = [];
        crowded.LocationViewID = Guid.NewGuid();
        Assert.Equal([(KeyframeRequirementKind.WhoIsOnScreen, true), (KeyframeRequirementKind.Location, false)],
            Needs(KeyframeRequirements.Of(storyboard, crowded, [])).Take(2));

        // An empty shot has no one chosen and no location: both unmet, and the location need is
        // not a broken link.
        var none = KeyframeRequirements.Of(storyboard, new Keyframe(), []);
        // A location id that is not in the storyboard gives a NoLocation need marked as a broken
        // link, with its own wording.
        var gone = KeyframeRequirements.Of(storyboard, new Keyframe { LocationID = Guid.NewGuid() }, []).Requirements[1];

        Assert.Equal([(KeyframeRequirementKind.WhoIsOnScreen, false), (KeyframeRequirementKind.NoLocation, false)], Needs(none).Take(2));
        Assert.Equal((false, "Choose where the shot is set"), (none.Requirements[1].IsBrokenLink, none.Requirements[1].ToMeet));
        Assert.Equal((KeyframeRequirementKind.NoLocation, true, "Choose the location again: the one chosen was deleted"),
            (gone.Kind, gone.IsBrokenLink, gone.ToMeet));
    }

    [Fact]
    public void WithoutAMediaListEveryLinkedFileCounts()
    {
        var kitchen = new Location { Name = "Kitchen", ReferenceMediaItemID = Guid.NewGuid() };
        var shot = new Keyframe
        {
            NoOneOnScreen = true, LocationID = kitchen._id, Prompt = "Dez waves.", ImageMediaItemID = Guid.NewGuid(),
            Motion = "Still.", AssetMediaItemID = Guid.NewGuid(), Narration = "Hello.",
        };

        // A null media list counts every linked id as present without a lookup; an empty list
        // finds none of them, so the same shot is not ready.
        Assert.True(KeyframeRequirements.Of(new Storyboard { Locations = [kitchen] }, shot, null).IsReady);
        Assert.False(KeyframeRequirements.Of(new Storyboard { Locations = [kitchen] }, shot, []).IsReady);
    }

    // ── the shot screen's sections ──

    private static KeyframeReadiness Readiness(KeyframeMaking making, params (KeyframeRequirementKind Kind, bool IsMet)[] needs) => new()
    {
        Making = making,
        Requirements = [.. needs.Select(need => new KeyframeRequirement { Kind = need.Kind, IsMet = need.IsMet, ToMeet = need.Kind.ToString() })],
    };

    [Fact]
    public void EachWayOfMakingAShotHasItsSectionsEachMetWhileNothingItHoldsIsMissing()
    {
        // Expected grouping: NoLocation falls under WhoAndWhere, StartPrompt and StartImage under
        // StartImage, VideoPrompt and Video under Clip, and Voice under Story. A section is met
        // only when none of its requirements is unmet.
        var generated = Readiness(KeyframeMaking.Generated, (KeyframeRequirementKind.WhoIsOnScreen, true),
            (KeyframeRequirementKind.NoLocation, false), (KeyframeRequirementKind.StartPrompt, true), (KeyframeRequirementKind.StartImage, true),
            (KeyframeRequirementKind.VideoPrompt, false), (KeyframeRequirementKind.Video, true), (KeyframeRequirementKind.Voice, true));

        Assert.Equal(
            [
                new(ShotSection.WhoAndWhere, false), new(ShotSection.StartImage, true), new ShotSectionState(ShotSection.Clip, false),
                new(ShotSection.Story, true),
            ],
            ShotSections.Of(generated));
        // A Supplied readiness with no requirements still gets its File and Story sections, each
        // met since nothing in them is missing.
        Assert.Equal([ShotSection.File, ShotSection.Story],
            ShotSections.Of(Readiness(KeyframeMaking.Supplied)).Select(state => state.Section));
        // GeminiVideo orders File before StartImage; its unmet LinkedFile makes File unmet.
        Assert.Equal([new(ShotSection.File, false), new(ShotSection.StartImage, true), new ShotSectionState(ShotSection.Story, true)],
            ShotSections.Of(Readiness(KeyframeMaking.GeminiVideo, (KeyframeRequirementKind.LinkedFile, false))));
    }

    [Fact]
    public void AShotOpensOnTheSectionAskedWhereItHasItOtherwiseOnWhatItStillNeeds()
    {
        var needsClip = Readiness(KeyframeMaking.Generated, (KeyframeRequirementKind.StartImage, true),
            (KeyframeRequirementKind.VideoPrompt, true), (KeyframeRequirementKind.Video, false), (KeyframeRequirementKind.Voice, false));
        var supplied = Readiness(KeyframeMaking.Supplied, (KeyframeRequirementKind.LinkedFile, true), (KeyframeRequirementKind.Voice, false));

        // A requested section the shot has is opened as asked, even though Clip still needs work.
        Assert.Equal(ShotSection.Story, ShotSections.Resolve(needsClip, ShotSection.Story));
        // With nothing requested, the first section holding an unmet requirement is chosen: Clip,
        // for the missing video.
        Assert.Equal(ShotSection.Clip, ShotSections.Resolve(needsClip, null));
        // A Supplied shot has no WhoAndWhere, so the request falls back to the first section still
        // needing something: Story, for the voice.
        Assert.Equal(ShotSection.Story, ShotSections.Resolve(supplied, ShotSection.WhoAndWhere));
        // With nothing missing and nothing asked, the first section, File, is expected.
        Assert.Equal(ShotSection.File, ShotSections.Resolve(Readiness(KeyframeMaking.Supplied), null));
        Assert.Equal(KeyframeRequirementKind.Video, ShotSections.FirstMissingIn(needsClip, ShotSection.Clip)!.Kind);
        // Within a section with nothing unmet, FirstMissingIn gives null.
        Assert.Null(ShotSections.FirstMissingIn(needsClip, ShotSection.StartImage));
    }

    // ── the running time ──

    [Theory]
    [InlineData(0, "0:00")]
    [InlineData(65, "1:05")]
    [InlineData(3723, "1:02:03")]
    [InlineData(2.5, "0:02.5")]
    public void ATimeReadsAsAClockDoes(double seconds, string text) => Assert.Equal(text, RunningTime.Format(seconds));

    [Fact]
    public void AShotStartsWhenEveryShotBeforeItOnTheBoardHasRun()
    {
        var third = new Keyframe { Sequence = 3, DurationSeconds = 4 };
        var first = new Keyframe { Sequence = 1, DurationSeconds = 5 };
        var second = new Keyframe { Sequence = 2, DurationSeconds = 2.5 };
        var storyboard = new Storyboard { Keyframes = [third, first, second] };

        // The list is out of order, so StartOf goes by Sequence: first starts at 0, second at 5,
        // third at 5 + 2.5 = 7.5.
        Assert.Equal([0, 5, 7.5], new[] { first, second, third }.Select(shot => RunningTime.StartOf(storyboard, shot)));
        // 5 + 2.5 + 4 = 11.5.
        Assert.Equal(11.5, RunningTime.Total(storyboard));
    }

    [Theory]
    [InlineData(0, null, null, null)]
    [InlineData(65, null, "Running time 1:05", null)]
    [InlineData(90, 90d, "Running time 1:30 of 1:30 planned", null)]
    [InlineData(95.5, 90d, "Running time 1:35.5 of 1:30 planned", "0:05.5 over the planned length: shorten or cut a shot.")]
    [InlineData(65, 90d, "Running time 1:05 of 1:30 planned", "0:25 left to fill.")]
    public void TheRunningTimeLineComparesTheTotalWithThePlannedLength(double total, double? target, string? text, string? hint)
    {
        // Expected: no line for a zero total with no plan, the plain total without a plan, "of …
        // planned" with one, and a hint only when the total runs over or under the plan (95.5 − 90
        // = 5.5 over, 90 − 65 = 25 left).
        var foot = RunningTime.Foot(total, target);

        Assert.Equal((text, hint), (foot?.Text, foot?.Hint));
    }

    // ── the animatic ──

    [Fact]
    public void ApprovingTheBuiltAnimaticPinsTheCutAndClearingDropsBoth()
    {
        var picture = Guid.NewGuid();
        var second = new Keyframe { Sequence = 2, DurationSeconds = 3 };
        var first = new Keyframe { Sequence = 1, DurationSeconds = 5, ImageMediaItemID = picture };
        var storyboard = new Storyboard { Keyframes = [second, first], AnimaticBuiltVersion = 2 };
        // Before approval the status is None but Version already reports the built version, 2.
        var before = AnimaticState.Of(storyboard);

        AnimaticApprovalRules.Approve(storyboard, 2);
        var approved = AnimaticState.Of(storyboard);

        Assert.Equal((AnimaticState.Standing.None, (int?)2), (before.Status, before.Version));
        // The approved cut is a snapshot in Sequence order holding each shot's id, length and
        // start image, so later edits can be compared against it.
        Assert.Equal([(first._id, 5.0, (Guid?)picture), (second._id, 3.0, null)],
            storyboard.AnimaticApprovedCut.Select(shot => (shot.KeyframeID, shot.DurationSeconds, shot.ImageMediaItemID)));
        Assert.Equal((AnimaticState.Standing.Approved, (int?)2), (approved.Status, approved.Version));
        Assert.Empty(approved.Changes);

        // Clearing is expected to drop both the approved version and the snapshot.
        AnimaticApprovalRules.Clear(storyboard);

        Assert.Null(storyboard.AnimaticApprovedVersion);
        Assert.Empty(storyboard.AnimaticApprovedCut);
        Assert.Equal(AnimaticState.Standing.None, AnimaticState.Of(storyboard).Status);
    }

    [Fact]
    public void EditsOfTheCutAndANewerBuildSinceTheApprovalMakeItStaleAndSayWhatChanged()
    {
        var (a, b, c) = (new Keyframe { Sequence = 1, DurationSeconds = 5 }, new Keyframe { Sequence = 2, DurationSeconds = 5 },
            new Keyframe { Sequence = 3, DurationSeconds = 5 });
        var storyboard = new Storyboard { Keyframes = [a, b, c], AnimaticBuiltVersion = 2 };
        AnimaticApprovalRules.Approve(storyboard, 2);

        // Removing a shot moves none of the others.
        storyboard.Keyframes.Remove(a);
        // Only "a shot removed" is expected: b and c keep their Sequence numbers, so neither
        // counts as moved even though its position in the list shifts.
        Assert.Equal(["a shot removed"], AnimaticState.Of(storyboard).Changes.Select(change => change.Words));

        storyboard.Keyframes = [a, b, c];
        storyboard.Keyframes.Remove(c);
        (b.Sequence, a.Sequence) = (1, 2);
        b.ImageMediaItemID = Guid.NewGuid();
        a.DurationSeconds = 4.5;
        storyboard.Keyframes.Add(new Keyframe { Sequence = 3 });
        storyboard.AnimaticBuiltVersion = 3;

        var stale = AnimaticState.Of(storyboard);

        Assert.Equal((AnimaticState.Standing.Stale, (int?)2), (stale.Status, stale.Version));
        // Expected order: the newer build first, then changes per shot by current Sequence, then
        // removals last.
        Assert.Equal(
            [
                "animatic v3 built", "shot 1 moved", "shot 1 picture changed", "shot 2 moved", "shot 2 length changed",
                "shot 3 added", "a shot removed",
            ],
            stale.Changes.Select(change => change.Words));
    }

    // ── the card's picture ──

    [Fact]
    public void ACardShowsItsClipsFirstFrameOnceTakenAndUntilThenItsStartImage()
    {
        var still = Row("shots/dez.png");
        var clip = Row("clips/dez.mp4");
        var frame = Row("clips/dez-first-frame.png");
        var otherFrame = Row("clips/ana-first-frame.png");
        var shot = new Keyframe { ImageMediaItemID = still._id };
        var media = ByID(still, clip, frame, otherFrame);

        // The first-frame file sits beside the clip, named by the clip's file name with
        // "-first-frame.png" put in place of its extension.
        Assert.Equal("presentations/p-001/clips/dez-first-frame.png", FirstFrameFile.PathFor(clip.RelativePath));
        Assert.Equal("dez-first-frame.png", FirstFrameFile.PathFor("dez.mov"));
        // With no clip there is no frame to take, so the card shows the start image.
        Assert.Equal((false, (Guid?)still._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        shot.AssetMediaItemID = clip._id;
        // Once a clip is linked but no frame has been taken, a frame is needed and the start image
        // shows meanwhile.
        Assert.Equal((true, (Guid?)still._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        shot.CardImageMediaItemID = frame._id;
        // A card image whose path matches the clip's first frame is shown and needs no retake.
        Assert.Equal((false, (Guid?)frame._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        shot.CardImageMediaItemID = otherFrame._id;
        // A card image that is another clip's frame does not match, so a frame is needed again.
        Assert.True(KeyframeCardPicture.NeedsFrame(shot, media));

        shot.CardImageMediaItemID = frame._id;
        frame.IsMissing = true;
        // A matching frame gone from disk also calls for a new frame and falls back to the start
        // image.
        Assert.Equal((true, (Guid?)still._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        clip.IsMissing = true;
        // With the clip itself missing, there is no clip on disk and nothing to take a frame from.
        Assert.Equal((null, false, (Guid?)still._id),
            (KeyframeCardPicture.ClipOnDisk(shot, media), KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));
    }

    [Fact]
    public void AStillSuppliedAsTheShotsFileIsShownInPlaceOfItsStartImage()
    {
        var still = Row("shots/dez.png");
        var supplied = Row("shots/dez-final.png");
        var shot = new Keyframe { ImageMediaItemID = still._id, AssetMediaItemID = supplied._id };
        var media = ByID(still, supplied);

        // An image linked as the shot's file counts as a supplied still, not as a clip, so no
        // frame is needed.
        Assert.Equal((supplied, (MediaItem?)null), (KeyframeCardPicture.SuppliedStillOnDisk(shot, media), KeyframeCardPicture.ClipOnDisk(shot, media)));
        Assert.Equal(supplied._id, KeyframeCardPicture.ShownOn(shot, media));
        Assert.False(KeyframeCardPicture.NeedsFrame(shot, media));

        supplied.IsMissing = true;
        // If the supplied still goes missing, the card falls back to the start image.
        Assert.Equal(still._id, KeyframeCardPicture.ShownOn(shot, media));
    }
}
