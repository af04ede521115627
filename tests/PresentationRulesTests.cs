/*
 * Checks the pure rules behind the presentation editors. NextStepPlan orders the work left on a
 * presentation and its storyboard, and NextStepWords phrases each step. LinkGuesses picks a
 * character, outfit and location from a shot's text, and RunningTime reads a typed length. The
 * ordering and wording tests share the Plan fixture, whose four shots and two steps yield a Link,
 * a shared character picture, a Guide and a set-aside place picture, so both tests trace the same
 * data.
 */
using TELTATRO.VideoProducerContext.Blick.Components.Presentations;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>The rules the presentation's editors rest on: the next-step plan and its words, link guesses, and reading a length.</summary>
public sealed class PresentationRulesTests
{
    /// <summary>
    /// Anna and Kitchen are static, so their ids stay the same for every test in the class; each
    /// test builds its own Storyboard around them.
    /// </summary>
    private static readonly CharacterSheet Anna = new() { Name = "Anna" };
    private static readonly Location Kitchen = new() { Name = "Kitchen" };

    /// <summary>
    /// Shot 1 drawn without links; shots 2 and 3 drawn with Anna in the kitchen, neither picture made; shot 4 nobody in
    /// the kitchen, its place's picture set aside; a presentation with one step done and one not.
    /// </summary>
    private static (Presentation, Storyboard, IReadOnlyList<NextStep>) Plan()
    {
        var storyboard = new Storyboard { CharacterSheets = [Anna], Locations = [Kitchen] };
        storyboard.Keyframes.Add(new Keyframe { Sequence = 1, Title = "Anna in the Kitchen" });
        // Range(2, 2) yields sequences 2 and 3. Both link Anna with no variant and the kitchen, so
        // they share the two pictures the plan should offer once each.
        storyboard.Keyframes.AddRange(Enumerable.Range(2, 2).Select(sequence =>
            new Keyframe { Sequence = sequence, Characters = [new KeyframeCharacter(Anna._id, null)], LocationID = Kitchen._id }));
        // Shot 4 uses the kitchen with no one on screen, so it counts toward the kitchen picture
        // but not toward Anna's sheet.
        storyboard.Keyframes.Add(new Keyframe { Sequence = 4, NoOneOnScreen = true, LocationID = Kitchen._id });
        // Setting the kitchen's place target aside is what sends its step behind the presentation
        // step, to the end of the plan.
        NextStepMarks.SetAside(storyboard, new TakeTarget(TakeTargetKind.Place, Kitchen._id), true);
        var presentation = new Presentation { Steps = [new() { Title = "Brief", IsDone = true }, new() { Title = "Script" }] };
        return (presentation, storyboard, NextStepPlan.Of(presentation, storyboard, new HashSet<Guid>(), []));
    }

    /// <summary>
    /// Maps a step's keyframe ids back to sequence numbers so assertions read as shot numbers;
    /// Single throws if an id matches no shot or more than one.
    /// </summary>
    private static int[] Shots(Storyboard storyboard, NextStep step) =>
        [.. step.KeyframeIDs.Select(id => storyboard.Keyframes.Single(shot => shot._id == id).Sequence)];

    [Fact]
    public void PlansLinksFirstThenEachSharedPictureOnceThenStepsNotDoneWithWhatIsSetAsideLast()
    {
        var (_, storyboard, steps) = Plan();

        Assert.Equal([NextStepKind.Link, NextStepKind.ShotAction, NextStepKind.Guide, NextStepKind.ShotAction], steps.Select(step => step.Kind));
        // Traced: shot 1 has no links, so the Link step holds [1]; Anna's sheet serves [2, 3]; the
        // Guide step holds no shots; the set-aside kitchen picture serves [2, 3, 4].
        Assert.Equal([[1], [2, 3], [], [2, 3, 4]], steps.Select(step => Shots(storyboard, step)));
        Assert.Equal(new TakeTarget(TakeTargetKind.Character, Anna._id), steps[1].Target);
        // The Guide step points at Script because Brief is already marked done.
        Assert.Equal("Script", steps[2].Step?.Title);
        Assert.Equal((true, new TakeTarget(TakeTargetKind.Place, Kitchen._id)), (steps[3].IsSetAside, steps[3].Target));
    }

    [Fact]
    public void WordsEachStepWithWhatItIsForAndWhatItUnlocks()
    {
        var (presentation, storyboard, steps) = Plan();
        var words = steps.Select(step => NextStepWords.Of(step, presentation, storyboard)).ToList();

        Assert.Equal("Say who and where shot 1 shows", words[0].Title);
        Assert.Equal(("Character sheet", "Make the sheet for Anna", "Shots 2 and 3 are drawn with it."),
            (words[1].Eyebrow, words[1].Title, words[1].Why));
        // Script is the second of two steps, and with Brief done nothing is left after it.
        Assert.Equal(("Step 2 of 2", "Script", "It is the last step left."), (words[2].Eyebrow, words[2].Title, words[2].Unlocks));
        // The reuse note counts shots 2, 3 and 4, since shot 4 still shows the kitchen.
        Assert.Equal(("Make the reference image for Kitchen", "used in 3 shots"), (words[3].Title, NextStepWords.ReuseNote(steps[3], storyboard)));
        Assert.Equal("Next: Script", PresentationStepsEditor.NextLine(VideoProjectSteps.Next(presentation)));
    }

    [Fact]
    public void AShotWithNoOneOnScreenIsNotDrawnWithTheCharactersItKeepsLinked()
    {
        var storyboard = new Storyboard { CharacterSheets = [Anna], Locations = [Kitchen] };
        storyboard.Keyframes.AddRange(Enumerable.Range(1, 2).Select(sequence => new Keyframe
            { Sequence = sequence, Characters = [new KeyframeCharacter(Anna._id, null)], LocationID = Kitchen._id, NoOneOnScreen = sequence == 2 }));
        var step = NextStepPlan.Of(new Presentation(), storyboard, new HashSet<Guid>(), [])[0];

        // With a single shot the Why names shot 1 alone and no reuse note is given.
        Assert.Equal(("Shot 1 is drawn with it.", null), (NextStepWords.Of(step, new Presentation(), storyboard).Why, NextStepWords.ReuseNote(step, storyboard)));
    }

    [Fact]
    public void AStepWhoseTitleRepeatsAnEarlierOneIsWordedByItsOwnPlace()
    {
        var presentation = new Presentation { Steps = [new() { Title = "Send draft" }, new() { Title = "Send draft" }] };
        // The step passed is the second of two equal titles; matched by title it would read as
        // step 1, with one more step after it.
        var words = NextStepWords.Of(new NextStep { Kind = NextStepKind.Guide, Step = presentation.Steps[1] }, presentation, new Storyboard());

        Assert.Equal(("Step 2 of 2", "It is the last step left."), (words.Eyebrow, words.Unlocks));
    }

    [Fact]
    public void GuessesTheCharacterOutfitAndLocationNamedFirstAsWholeWords()
    {
        var bo = new CharacterSheet { Name = "Bo", Variants = [new() { Outfit = "Raincoat" }] };
        var hall = new Location { Name = "Hall" };
        var storyboard = new Storyboard { CharacterSheets = [Anna, bo], Locations = [Kitchen, hall] };

        // HALL in the title matches the hall as a whole word regardless of case, and it wins over
        // the kitchen the prompt names; Bo is named before Anna, and raincoat matches his only
        // variant's outfit.
        Assert.Equal(new LinkGuess(bo._id, bo.Variants[0]._id, hall._id),
            LinkGuesses.Of(storyboard, new Keyframe { Title = "In the HALL", Prompt = "Bo, in his raincoat, waves to Anna in the kitchen" }));
        Assert.Equal(new LinkGuess(null, null, null),
            LinkGuesses.Of(storyboard, new Keyframe { Prompt = "Annabel and Bob in the kitchenette" }));
    }

    [Theory]
    [InlineData("2:40", 160d)]
    [InlineData(" 1:02:03 ", 3723d)]
    [InlineData("0:02.5", 2.5)]
    [InlineData("160.5", 160.5)]
    [InlineData("2:60", null)]
    [InlineData("1.5:00", null)]
    [InlineData("-3", null)]
    [InlineData("1:2:3:4", null)]
    [InlineData("2:", null)]
    [InlineData("1e3", null)]
    public void ReadsALengthAsMinutesAndSecondsOrPlainSeconds(string text, double? seconds)
    {
        // A refused parse becomes null, so each row compares the parsed value, or null, with the
        // expected seconds.
        Assert.Equal(seconds, RunningTime.TryParse(text, out var read) ? read : null);
    }
}
