/*
 * These tests check the static rules behind the Output Shot section directly, with no rendering
 * and no store. The rules cover composing a shot's video prompt and a scene's clip prompt, naming
 * prompt files, the automation levels and credit budgets, and splitting a crowded shot into
 * separate prompts. Row builds the media items that separate prompts attach, all under one folder.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the shot screen's Output Shot section rests on: the shot's video prompt and its
/// sounds, a scene's clip prompt, the names prompt files are written under, the automation levels
/// and credit budgets, and a crowded shot's separate prompts.
/// </summary>
public sealed class ShotRulesTests
{
    /// <summary>
    /// Prefixes each path with the same presentation folder. The expected attachments below show
    /// only the file name kept.
    /// </summary>
    private static MediaItem Row(string path, bool isMissing = false) =>
        new() { RelativePath = "presentations/p-001/" + path, IsMissing = isMissing };

    // ── the shot's video prompt ──

    [Fact]
    public void TheVideoPromptIsTheStyleTheShotItsMovementItsFramesAndTheExtraLinesThenWhatToAvoid()
    {
        // The padding on Style and Prompt is trimmed in the output, and Subject does not appear in
        // it.
        var basePrompt = new BasePrompt
        {
            Style = " Flat colour. ", Subject = "Builders", Negative = "Logos.", HeadroomPercent = 25,
            CameraControl = new CameraControl { Movement = "Slow push in" },
        };
        var shot = new Keyframe { Prompt = " Dez waves. ", Motion = "Arm swings", DurationSeconds = 4 };

        // The image names become the Start and End image lines. Of the extra lines, the padded one
        // is trimmed and the blank one is dropped.
        var video = KeyframePromptComposer.ComposeVideo(new Storyboard { BasePrompt = basePrompt }, shot,
            new KeyframeImageNames("dez.png", "next.png"), [" Brand: Acme ", " "]);

        // Length reads 5 seconds for a 4-second shot, matching 4 × 1.25 with the 25 percent
        // headroom. The negative text loses its full stop and is joined to the music clause with
        // "; ".
        Assert.Equal("Flat colour.\n\nDez waves.\n\nMotion: Arm swings.\nCamera movement: Slow push in.\nLength: 5 seconds."
            + "\n\nStart image: dez.png\nEnd image: next.png\n\nBrand: Acme\n\nAvoid: Logos; music of any kind.", video.Text);
        Assert.Empty(video.Removed);
        Assert.Empty(video.Flagged);
    }

    [Fact]
    public void TheVideoPromptTakesItsSoundsOutAndFlagsWhatStillSpeaksOfMusic()
    {
        // The shot's own CameraMovement, Static, wins over the base prompt's Slow push in.
        var storyboard = new Storyboard { BasePrompt = new BasePrompt { CameraControl = new CameraControl { Movement = "Slow push in" } } };
        var shot = new Keyframe { Prompt = "Dez hums a song. SFX: hammering, drill.\nSound: wind", CameraMovement = "Static", DurationSeconds = 1 };

        var video = KeyframePromptComposer.ComposeVideo(storyboard, shot, new KeyframeImageNames(null, null), null);

        // The SFX and Sound clauses are cut from the text, and 1 second is written in the
        // singular. Null image names and null extra lines add no lines.
        Assert.Equal("Dez hums a song.\n\nCamera movement: Static.\nLength: 1 second.\n\nAvoid: music of any kind.", video.Text);
        // Each sound clause is split on commas and trimmed, so hammering and drill are listed
        // separately.
        Assert.Equal(["hammering", "drill", "wind"], video.Removed);
        // The sentence that mentions a song stays in the text but is flagged.
        Assert.Equal(["Dez hums a song."], video.Flagged);
    }

    // ── a scene's clip prompt ──

    [Fact]
    public void AClipPromptIsTheBasePromptTheScenesWordedKeyframesAndHowTheClipMovesAndRuns()
    {
        // Scene 2's clip prompt sets its own motion, transition, 7.5-second duration and notes.
        var storyboard = new Storyboard
        {
            BasePrompt = new BasePrompt { Style = "Flat colour." },
            ClipPrompts = [new ClipPrompt { SceneNumber = 2, Motion = "Leaves drift", Transition = "Hard cut.", DurationSeconds = 7.5, Notes = " Keep it calm. " }],
        };
        var walks = new Keyframe { Sequence = 3, Prompt = "Dez walks in", DurationSeconds = 2.5 };
        var blank = new Keyframe { Sequence = 4, Prompt = " ", DurationSeconds = 1 };
        var sits = new Keyframe { Sequence = 5, Prompt = "Dez sits!", DurationSeconds = 1 };

        // The blank keyframe 4 gets no line. "Dez sits!" keeps its exclamation mark instead of
        // gaining a full stop, Transition does not get a second full stop, and the notes are
        // trimmed. The clip prompt's 7.5 seconds replaces the group's 4.5 = 2.5 + 1 + 1.
        Assert.Equal("Flat colour.\n\nKeyframe 3 (2.5 seconds): Dez walks in.\nKeyframe 5 (1 second): Dez sits!"
            + "\n\nMotion: Leaves drift.\nTransition: Hard cut.\nDuration: 7.5 seconds.\n\nKeep it calm.",
            ClipPromptComposer.Compose(storyboard, new ClipGroup(2, [walks, blank, sits], 4.5, false)));
        // A scene with no clip prompt of its own runs for its keyframes' total.
        Assert.Null(ClipPromptComposer.For(storyboard, 1));
        // Without a clip prompt, Duration is the group's 1-second total and there are no Motion or
        // Transition lines.
        Assert.Equal("Flat colour.\n\nKeyframe 5 (1 second): Dez sits!\n\nDuration: 1 second.",
            ClipPromptComposer.Compose(storyboard, new ClipGroup(1, [sits], 1, false)));
    }

    [Fact]
    public void PromptFilesAreNamedByTheirSceneOrTheShotsPlaceOnTheBoard() =>
        Assert.Equal(["scene-3-clip.txt", "keyframe-4.txt", "keyframe-4-image.txt"],
            [PromptFileNames.ForClip(3), PromptFileNames.ForKeyframe(4), PromptFileNames.ForKeyframeImage(4)]);

    // ── automation ──

    [Fact]
    public void OnlyManualAndAssistedCanBeChosenAndAutomaticModeMovesBetweenThem()
    {
        // All four levels have labels, but only the first two can be chosen.
        Assert.Equal([("Manual", true), ("Assisted", true), ("Shot autopilot", false), ("Film autopilot", false)],
            Enum.GetValues<AutomationLevel>().Select(level => (AutomationLevels.Label(level), AutomationLevels.IsAvailable(level))));

        // AutomaticMode on lifts Manual to Assisted but leaves ShotAutopilot as it is. Turning it
        // off sets Manual.
        var basePrompt = new BasePrompt { AutomaticMode = true };
        Assert.Equal(AutomationLevel.Assisted, basePrompt.Level);
        basePrompt.Level = AutomationLevel.ShotAutopilot;
        basePrompt.AutomaticMode = true;
        Assert.Equal(AutomationLevel.ShotAutopilot, basePrompt.Level);
        basePrompt.AutomaticMode = false;
        Assert.Equal(AutomationLevel.Manual, basePrompt.Level);
    }

    [Fact]
    public void TheAutopilotsNeedACreditBudgetCountedDownByWhatWasSpent()
    {
        static string? RefusalOf(AutomationLevel level, int? budget) =>
            CreditBudgets.Refusal(new BasePrompt { Level = level, CreditBudget = budget });

        // Only the two autopilots need a budget, and any budget, such as 50, clears the refusal.
        Assert.Equal([null, null, "Shot autopilot needs a credit budget.", "Film autopilot needs a credit budget."],
            Enum.GetValues<AutomationLevel>().Select(level => RefusalOf(level, null)));
        Assert.Null(RefusalOf(AutomationLevel.FilmAutopilot, 50));

        var ledger = new CreditLedger { Spends = [new CreditSpend { Credits = 30 }, new CreditSpend { Credits = 25 }] };
        // 30 + 25 = 55 spent, so Left(50) is 50 − 55 = −5. The count can go below zero.
        Assert.Equal((55, -5), (ledger.Total, ledger.Left(50)));
    }

    // ── separate prompts ──

    [Fact]
    public void AShotIsCrowdedPastThreeImagesCountingPeopleOnlyWhileSomeoneIsOnScreen()
    {
        // Two characters plus a location make three images, which is not yet crowded.
        var shot = new Keyframe { Characters = [new(Guid.NewGuid()), new(Guid.NewGuid())], LocationID = Guid.NewGuid() };
        Assert.False(SeparatePrompts.IsCrowded(shot));

        shot.Props.Add(new KeyframeProp(Guid.NewGuid()));
        // A prop makes four images, so the shot is crowded.
        Assert.True(SeparatePrompts.IsCrowded(shot));

        shot.NoOneOnScreen = true;
        // With no one on screen the characters no longer count, leaving the location and the prop:
        // two images.
        Assert.False(SeparatePrompts.IsCrowded(shot));
    }

    [Fact]
    public void ACrowdedShotSplitsIntoEachPersonTheEmptyRoomAndThePropsEachWithItsImages()
    {
        // The door picture is marked missing.
        var (coat, door, ballPicture, style) = (Row("characters/dez-coat.png"), Row("locations/door.png", isMissing: true),
            Row("props/ball.png"), Row("style.png"));
        var dez = new CharacterSheet { Name = " Dez ", Variants = [new CharacterVariant { Outfit = "coat", MediaItemID = coat._id }] };
        var ada = new CharacterSheet { Name = "Ada", FriendlyID = "hero" };
        var view = new LocationView { Name = "Door", MediaItemID = door._id };
        var kitchen = new Location { Name = "Kitchen", Views = [view] };
        var crane = new Prop { Name = "Crane", Never = "a red hook", States = [new PropState { Name = "Folded" }] };
        var ball = new Prop { Name = "Ball", ReferenceMediaItemID = ballPicture._id };
        var storyboard = new Storyboard
        {
            BasePrompt = new BasePrompt { Style = "Flat colour.", StyleReferenceMediaItemID = style._id },
            CharacterSheets = [dez, ada], Locations = [kitchen], Props = [crane, ball],
        };
        // The third character's id matches no sheet, and it gets no prompt of its own.
        var shot = new Keyframe
        {
            Prompt = "They meet.", LocationID = kitchen._id, LocationViewID = view._id,
            Characters = [new(dez._id, dez.Variants[0]._id), new(ada._id), new(Guid.NewGuid())],
            Props = [new(crane._id, crane.States[0]._id), new(ball._id)],
        };

        // Four prompts result. Each is built in this order: style, then extra lines, then its own
        // piece, then the shot prompt.
        var prompts = SeparatePrompts.Of(storyboard, shot, [coat, door, ballPicture, style], ["Brand: Acme"]);

        static string Body(string piece) => $"Flat colour.\n\nBrand: Acme\n\n{piece}\n\nThey meet.";
        // Dez's padded name is trimmed and his outfit named. Ada is titled and worded by her
        // FriendlyID. The room joins location and view with " · ", and the props show their state
        // in parentheses plus a Never line.
        Assert.Equal(
        [
            ("Dez", Body("Dez in the coat outfit on a plain background, alone.")),
            ("hero", Body("hero on a plain background, alone.")),
            ("The room", Body("The room: Kitchen · Door, empty, with no people in it.")),
            ("The props", Body("The props on a plain background: Crane (Folded), Ball.\nNever show of the Crane: a red hook.")),
        ], prompts.Select(prompt => (prompt.Title, prompt.Text)));
        // The style reference is attached to every prompt. A subject without a picture gives an
        // empty, not-on-disk entry, and the missing door keeps its name but is marked not on disk.
        Assert.Equal(
        [
            [("dez-coat.png", true), ("style.png", true)],
            [("", false), ("style.png", true)],
            [("door.png", false), ("style.png", true)],
            [("", false), ("ball.png", true), ("style.png", true)],
        ], prompts.Select(prompt => prompt.Attachments.Select(image => (image.FileName, image.IsOnDisk)).ToArray()));
    }
}
