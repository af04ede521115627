/*
 * Unit tests for the static storyboard rules, built in memory through Board and Shot, with no
 * store or rendering. They cover scene numbers and lookup, story line groups and names, the
 * combined and copied script texts, and how a shot settles a title.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the Story and Script tabs rest on: how scenes are numbered and named, which scenes
/// sit on each story line, the script as the Breakdown view copies it and as the Combined view
/// runs it together, and how a shot settles a title from its narration.
/// </summary>
public sealed class StoryRulesTests
{
    /// <summary>
    /// Scenes and shots are kept in the order given, so the rules must sort them themselves.
    /// </summary>
    private static Storyboard Board(Scene[] scenes, params Keyframe[] shots) =>
        new() { Scenes = [.. scenes], Keyframes = [.. shots] };

    /// <summary>
    /// Defaults to no length and empty narration, as most rules tests need only sequence and scene.
    /// </summary>
    private static Keyframe Shot(int sequence, int scene, double seconds = 0, string? narration = "") =>
        new() { Sequence = sequence, SceneNumber = scene, DurationSeconds = seconds, Narration = narration };

    [Fact]
    public void SceneNumbersComeFromRecordsAndCardsAlikeAndANewSceneTakesOnePastTheHighest()
    {
        // Records give 4 and 1 and cards give 3, 1 and 3, so the numbers are 1, 3, 4 with
        // duplicates dropped and the next one is 5.
        var storyboard = Board([new Scene { Number = 4 }, new Scene { Number = 1 }], Shot(1, 3), Shot(2, 1), Shot(3, 3));

        Assert.Equal([1, 3, 4], SceneRecords.Numbers(storyboard));
        Assert.Equal(5, SceneRecords.NextUnusedNumber(storyboard));

        var empty = new Storyboard();
        Assert.Empty(SceneRecords.Numbers(empty));
        // With no records and no cards, numbering starts at 1.
        Assert.Equal(1, SceneRecords.NextUnusedNumber(empty));
    }

    [Fact]
    public void ASceneIsFoundByItsNumberAndHeadedByItsTitleWhenItHasOne()
    {
        var titled = new Scene { Number = 3, Title = "  Pattern before plateau " };
        // A whitespace title counts as none, so that scene's heading is just "Scene 1".
        var storyboard = Board([new Scene { Number = 1, Title = " \t" }, titled]);

        Assert.Same(titled, SceneRecords.Find(storyboard, 3));
        Assert.Null(SceneRecords.Find(storyboard, 2));
        // A null storyboard finds nothing rather than throwing.
        Assert.Null(SceneRecords.Find(null, 3));
        Assert.Equal("Scene 3 · Pattern before plateau", SceneRecords.Heading(titled));
        Assert.Equal("Scene 1", SceneRecords.Heading(storyboard.Scenes[0]));
    }

    [Fact]
    public void EachOfTheFiveLinesHoldsItsScenesInNumberOrderAndTheMainLineIsNoneOfThem()
    {
        var storyboard = Board(
        [
            new Scene { Number = 5, StoryLine = StoryLine.Turn },
            new Scene { Number = 1, StoryLine = StoryLine.Opening },
            new Scene { Number = 2, StoryLine = StoryLine.Turn },
            new Scene { Number = 3 },
        ]);

        // The five groups come in line order, each scene sorted by number; scene 3 is on the Main
        // line and sits in none.
        var groups = StoryLines.Of(storyboard);

        Assert.Equal(
            [
                (StoryLine.Opening, "Opening", new[] { 1 }), (StoryLine.Problem, "Problem", []), (StoryLine.Turn, "Turn", [2, 5]),
                (StoryLine.Payoff, "Payoff", []), (StoryLine.Ending, "Ending", []),
            ],
            groups.Select(group => (group.Line, StoryLineNames.For(group.Line), group.Scenes.Select(scene => scene.Number).ToArray())));
        Assert.Equal("Main line", StoryLineNames.For(StoryLine.Main));
    }

    [Fact]
    public void TheCombinedScriptRunsEachStretchOfASceneTogetherUnderTheTimeItsVoiceStarts()
    {
        // Listed out of board order: the board order is the shots' sequence.
        var storyboard = Board([],
            Shot(4, 1, 3, "Back at the desk."),
            Shot(1, 1, 4, null),
            Shot(2, 1, 2.5, "  Anna opens her eyes. "),
            Shot(3, 2, 5, " "),
            Shot(5, 1, 2, "She smiles."));

        // In sequence order, shot 1 (4 s, no voice) runs 0 to 4, shot 2 starts at 4, shot 3 (scene
        // 2, blank) at 6.5 and breaks the run, shot 4 at 11.5 and shot 5 at 14.5; so shot 2 stands
        // alone at 0:04, and shots 4 and 5 join under 0:11.5.
        Assert.Equal(
            "0:04\nAnna opens her eyes.\n\n0:11.5\nBack at the desk. She smiles.",
            CombinedScriptText.Of(storyboard));
        // With no narration anywhere the combined script is empty.
        Assert.Equal("", CombinedScriptText.Of(Board([], Shot(1, 1, 4, null), Shot(2, 2, 4, "  "))));
    }

    [Fact]
    public void TheCopiedScriptGathersEachScenesShotsUnderItsHeadingWithTheirCuesNarrationAndOverlay()
    {
        var opening = Shot(1, 1, 4, " Anna opens her eyes. ");
        opening.Title = " Wake up ";
        opening.CueIn = " first beat ";
        opening.CueOut = "  ";
        opening.Overlay = " 7:00 AM ";
        var chart = Shot(2, 2, 62);
        chart.CueOut = "the drop";
        var desk = Shot(3, 1, 3, null);
        var storyboard = Board([new Scene { Number = 1, Title = "Morning" }], chart, opening, desk);

        // Shots in sequence order start at 0, 4 and 66 seconds, so shot 3 shows 1:06; they are
        // grouped by scene, with trimmed text and blank cue out, null narration and missing title
        // left out.
        Assert.Equal(
            "Scene 1 · Morning\n\n" +
            "Shot 1 · 0:00 · Wake up\nCue in: first beat\nAnna opens her eyes.\nOverlay: 7:00 AM\n\n" +
            "Shot 3 · 1:06\n\n" +
            "Scene 2\n\n" +
            "Shot 2 · 0:04\nCue out: the drop",
            ScriptText.Of(storyboard));
        // An empty storyboard gives an empty script.
        Assert.Equal("", ScriptText.Of(new Storyboard()));
    }

    [Fact]
    public void AShotWithNoTitleSettlesOneFromTheFirstSentenceOfItsNarrationOrElseItsPrompt()
    {
        var fromNarration = new Keyframe { Narration = "  The chart goes flat. Nobody speaks.", Prompt = "A flat chart" };
        var cutShort = new Keyframe { Narration = "Anna walks slowly across the room, and the office is empty" };
        var fromPrompt = new Keyframe { Narration = " ", Prompt = "Close-up of a phone -\nscreen lit" };

        // Each call returns true because it set a title.
        Assert.True(KeyframeTitles.SettleTitle(fromNarration));
        Assert.True(KeyframeTitles.SettleTitle(cutShort));
        Assert.True(KeyframeTitles.SettleTitle(fromPrompt));
        // The first takes the sentence before the period, the second is cut before its comma, and
        // the third falls back to the prompt, cut before its dash.
        Assert.Equal(
            ["The chart goes flat", "Anna walks slowly across the room", "Close-up of a phone"],
            new[] { fromNarration, cutShort, fromPrompt }.Select(shot => shot.Title));
    }

    [Fact]
    public void AShotKeepsTheTitleItHasAndSettlesNoneFromNothing()
    {
        var titled = new Keyframe { Title = "Wake up", Narration = "Anna opens her eyes." };
        var blank = new Keyframe { Title = " ", Narration = null, Prompt = "" };
        var onlyPunctuation = new Keyframe { Narration = "..." };

        Assert.False(KeyframeTitles.SettleTitle(titled));
        Assert.False(KeyframeTitles.SettleTitle(blank));
        Assert.False(KeyframeTitles.SettleTitle(onlyPunctuation));
        // A set title is kept, even whitespace, and "..." yields no title, so the title stays
        // empty.
        Assert.Equal(["Wake up", " ", ""], new[] { titled, blank, onlyPunctuation }.Select(shot => shot.Title));
    }
}
