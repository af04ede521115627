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
    private static MediaItem Row(string path, bool isMissing = false) => new()
    {
        RelativePath = "presentations/p-001/" + path,
        Kind = FileKindByExtension.Of(path),
        IsMissing = isMissing,
    };

    private static Dictionary<Guid, MediaItem> ByID(params MediaItem[] items) => items.ToDictionary(item => item._id);

    private static (KeyframeRequirementKind, bool)[] Needs(KeyframeReadiness readiness) =>
        [.. readiness.Requirements.Select(requirement => (requirement.Kind, requirement.IsMet))];

    // ── what a shot needs ──

    [Fact]
    public void AGeneratedShotNeedsItsPlaceAndItsPictureWhatItShowsAStartImageAClipAndNarration()
    {
        var backdrop = Row("locations/kitchen.png");
        var still = Row("shots/dez.png");
        var clip = Row("clips/dez.mp4");
        var kitchen = new Location { Name = " Kitchen ", ReferenceMediaItemID = backdrop._id };
        var storyboard = new Storyboard { Locations = [kitchen] };
        var shot = new Keyframe
        {
            LocationID = kitchen._id, Prompt = "Dez waves.", ImageMediaItemID = still._id,
            AssetMediaItemID = clip._id, Narration = "Hello.",
        };

        var ready = KeyframeRequirements.Of(storyboard, shot, [backdrop, still, clip]);

        Assert.Equal(
            [
                (KeyframeRequirementKind.Location, true), (KeyframeRequirementKind.Reference, true),
                (KeyframeRequirementKind.StartPrompt, true), (KeyframeRequirementKind.StartImage, true),
                (KeyframeRequirementKind.Video, true), (KeyframeRequirementKind.Voice, true),
            ],
            Needs(ready));
        Assert.Equal(("Kitchen", "Kitchen"), (ready.Requirements[0].SubjectName, ready.Requirements[1].SubjectName));
        Assert.True(ready.IsReady);
        Assert.Null(ready.FirstMissing);

        // A start image gone from disk and an image in place of the clip meet nothing.
        var stillGone = Row("shots/dez.png", isMissing: true);
        var notAClip = Row("clips/dez.png");
        shot.ImageMediaItemID = stillGone._id;
        shot.AssetMediaItemID = notAClip._id;
        shot.Narration = " ";

        var lacking = KeyframeRequirements.Of(storyboard, shot, [backdrop, stillGone, notAClip]);

        Assert.Equal([true, true, true, false, false, false], lacking.Requirements.Select(requirement => requirement.IsMet));
        Assert.Equal((3, false), (lacking.MetCount, lacking.IsReady));
        Assert.Equal("Pick or make the start image", lacking.FirstMissing!.ToMeet);
        Assert.Equal(["Make or link the clip", "Write the narration"], lacking.Requirements.Skip(4).Select(requirement => requirement.ToMeet));
    }

    [Fact]
    public void AShotMadeOtherwiseNeedsAStartImageItsOwnFileOfAnyKindAndNarration()
    {
        var still = Row("shots/dez.png");
        var supplied = Row("shots/dez-final.png");
        var shot = new Keyframe
        {
            Making = KeyframeMaking.GeminiVideo, ImageMediaItemID = still._id, AssetMediaItemID = supplied._id, Narration = "Hello.",
        };

        var ready = KeyframeRequirements.Of(new Storyboard(), shot, [still, supplied]);

        Assert.Equal(
            [(KeyframeRequirementKind.StartImage, true), (KeyframeRequirementKind.Video2, true), (KeyframeRequirementKind.Voice, true)],
            Needs(ready));

        shot.AssetMediaItemID = null;
        Assert.Equal("Link the shot's file", KeyframeRequirements.Of(new Storyboard(), shot, [still]).FirstMissing!.ToMeet);
    }

    [Fact]
    public void AShotsPlaceNeedsItsViewsPictureAndALinkToAnythingDeletedIsBroken()
    {
        var night = new LocationView { Name = "Night" };
        var kitchen = new Location { Name = "Kitchen", Views = [night] };
        var storyboard = new Storyboard { Locations = [kitchen] };
        var inView = new Keyframe { LocationID = kitchen._id, LocationViewID = night._id };
        var unplaced = new Keyframe();
        var placeGone = new Keyframe { LocationID = Guid.NewGuid() };
        var viewGone = new Keyframe { LocationID = kitchen._id, LocationViewID = Guid.NewGuid() };

        var view = KeyframeRequirements.Of(storyboard, inView, []).Requirements[1];
        var none = KeyframeRequirements.Of(storyboard, unplaced, []).FirstMissing!;
        var gone = KeyframeRequirements.Of(storyboard, placeGone, []).FirstMissing!;
        var deleted = KeyframeRequirements.Of(storyboard, viewGone, []).Requirements[1];

        Assert.Equal((KeyframeRequirementKind.Scene, "Night", false, false, "Make or link the image of Kitchen · Night"),
            (view.Kind, view.SubjectName, view.IsMet, view.IsBrokenLink, view.ToMeet));
        Assert.Equal((KeyframeRequirementKind.Location, false, "Choose where the shot is set"), (none.Kind, none.IsBrokenLink, none.ToMeet));
        Assert.Equal((KeyframeRequirementKind.Location, true, "Choose the location again: the one chosen was deleted"),
            (gone.Kind, gone.IsBrokenLink, gone.ToMeet));
        Assert.Equal((KeyframeRequirementKind.Scene, KeyframeRequirements.DeletedViewName, false, true),
            (deleted.Kind, deleted.SubjectName, deleted.IsMet, deleted.IsBrokenLink));
        Assert.Equal(5, KeyframeRequirements.Of(storyboard, unplaced, []).Requirements.Count);
    }

    [Fact]
    public void WithoutAMediaListEveryLinkedFileCounts()
    {
        var kitchen = new Location { Name = "Kitchen", ReferenceMediaItemID = Guid.NewGuid() };
        var shot = new Keyframe
        {
            LocationID = kitchen._id, Prompt = "Dez waves.", ImageMediaItemID = Guid.NewGuid(), AssetMediaItemID = Guid.NewGuid(), Narration = "Hello.",
        };

        Assert.True(KeyframeRequirements.Of(new Storyboard { Locations = [kitchen] }, shot, null).IsReady);
        Assert.False(KeyframeRequirements.Of(new Storyboard { Locations = [kitchen] }, shot, []).IsReady);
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

        Assert.Equal([0, 5, 7.5], new[] { first, second, third }.Select(shot => RunningTime.StartOf(storyboard, shot)));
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
        var before = AnimaticState.Of(storyboard);

        AnimaticApprovalRules.Approve(storyboard, 2);
        var approved = AnimaticState.Of(storyboard);

        Assert.Equal((AnimaticState.Standing.None, (int?)2), (before.Status, before.Version));
        Assert.Equal([(first._id, 5.0, (Guid?)picture), (second._id, 3.0, null)],
            storyboard.AnimaticApprovedCut.Select(shot => (shot.KeyframeID, shot.DurationSeconds, shot.ImageMediaItemID)));
        Assert.Equal((AnimaticState.Standing.Approved, (int?)2), (approved.Status, approved.Version));
        Assert.Empty(approved.Changes);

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

        Assert.Equal("presentations/p-001/clips/dez-first-frame.png", FirstFrameFile.PathFor(clip.RelativePath));
        Assert.Equal("dez-first-frame.png", FirstFrameFile.PathFor("dez.mov"));
        Assert.Equal((false, (Guid?)still._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        shot.AssetMediaItemID = clip._id;
        Assert.Equal((true, (Guid?)still._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        shot.CardImageMediaItemID = frame._id;
        Assert.Equal((false, (Guid?)frame._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        shot.CardImageMediaItemID = otherFrame._id;
        Assert.True(KeyframeCardPicture.NeedsFrame(shot, media));

        shot.CardImageMediaItemID = frame._id;
        frame.IsMissing = true;
        Assert.Equal((true, (Guid?)still._id), (KeyframeCardPicture.NeedsFrame(shot, media), KeyframeCardPicture.ShownOn(shot, media)));

        clip.IsMissing = true;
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

        Assert.Equal((supplied, (MediaItem?)null), (KeyframeCardPicture.SuppliedStillOnDisk(shot, media), KeyframeCardPicture.ClipOnDisk(shot, media)));
        Assert.Equal(supplied._id, KeyframeCardPicture.ShownOn(shot, media));
        Assert.False(KeyframeCardPicture.NeedsFrame(shot, media));

        supplied.IsMissing = true;
        Assert.Equal(still._id, KeyframeCardPicture.ShownOn(shot, media));
    }
}
