/*
 * Checks the rules behind a storyboard's props as plain calls on in-memory objects, with no
 * rendering or saving. The name checks expect a refusal message or null from PropNames.Refusal.
 * The shot checks edit keyframes through StoryboardProps and compare KeyframeProp entries by
 * value. The prompt checks compare the whole text from PropPromptComposer, whose blocks are split
 * by blank lines. The colour checks pin the one line from ColourRules.LineFor that those prompts
 * carry.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the Props tab rests on: which names a prop and its states may take, what removing a
/// prop or a state does to the shots, the prompts a prop's pictures are made from, and the colour
/// line those prompts carry.
/// </summary>
public sealed class PropRulesTests
{
    /// <summary>
    /// Every composed prompt ends its object block with this exact sentence, so a change to the
    /// composer's framing text must be made here too or each prompt test fails.
    /// </summary>
    private const string Framing =
        "The object alone on a plain light gray background, seen from three-quarters and straight on, side by side, with no people, hands or text.";

    /// <summary>
    /// States keep the order of the arguments and their names are not trimmed, so tests can feed
    /// padded or differently cased names to the rules.
    /// </summary>
    private static Prop PropWith(string name, params string[] states) =>
        new() { Name = name, States = [.. states.Select(state => new PropState { Name = state })] };

    private static Storyboard StoryboardWith(params Prop[] props) => new() { Props = [.. props] };

    // Names

    [Fact]
    public void RefusesAPropNamedLikeAnotherOfTheStoryboardTrimmedAndRegardlessOfCase()
    {
        // The stored name is "Block house" and the candidate is "  BLOCK house ", so the match
        // needs both trimming and a case-blind comparison.
        var storyboard = StoryboardWith(PropWith("Block house"));

        // The refusal quotes the candidate's trimmed text, "BLOCK house", not the name already
        // stored.
        Assert.Equal("There is already a prop called BLOCK house.", PropNames.Refusal(storyboard, PropWith("  BLOCK house ")));
    }

    [Fact]
    public void APropClashesNeitherWithItselfNorThroughABlankName()
    {
        var house = PropWith("Block house");
        // The house itself is in the storyboard, so Refusal must not count a prop against itself,
        // and the blank-named prop here must not clash with a blank candidate.
        var storyboard = StoryboardWith(house, PropWith(""));

        Assert.Null(PropNames.Refusal(storyboard, house));
        Assert.Null(PropNames.Refusal(storyboard, PropWith(" ")));
    }

    [Fact]
    public void RefusesTwoStatesOfOnePropWithTheSameNameButNotTwoBlankOnes()
    {
        var empty = new Storyboard();

        // " open" trims to a case-blind match for "Open", and the message names the prop and
        // quotes the later state's trimmed text.
        Assert.Equal("Box already has a state called open.", PropNames.Refusal(empty, PropWith("Box", "Open", "Closed", " open")));
        // With a blank prop name the message falls back to "This prop", and it quotes the second
        // of the two matching states, "Open".
        Assert.Equal("This prop already has a state called Open.", PropNames.Refusal(empty, PropWith("", "open", "Open")));
        // "" and " " are both blank, and blank state names never clash.
        Assert.Null(PropNames.Refusal(empty, PropWith("Box", "", " ")));
    }

    // States and props in shots

    [Fact]
    public void AddsANewStateAfterTheOthers()
    {
        var house = PropWith("Block house", "Half built");

        // AddState appends after the existing states and returns the very instance it put in the
        // list, with an id of its own.
        var added = StoryboardProps.AddState(house, "Finished");

        Assert.Equal(["Half built", "Finished"], house.States.Select(state => state.Name));
        Assert.Same(added, house.States[1]);
        Assert.NotEqual(house.States[0]._id, added._id);
    }

    [Fact]
    public void RemovingAStateGivesItsShotsTheMainLookAndLeavesTheOtherStatesShots()
    {
        var house = PropWith("Block house", "Half built", "Finished");
        var (halfBuilt, finished) = (house.States[0], house.States[1]);
        var ball = PropWith("Ball");
        var storyboard = StoryboardWith(house, ball);
        storyboard.Keyframes =
        [
            new Keyframe { Props = [new KeyframeProp(house._id, halfBuilt._id), new KeyframeProp(ball._id)] },
            new Keyframe { Props = [new KeyframeProp(house._id, finished._id)] },
        ];

        // Only the half-built state goes: the first shot's house entry drops to the main look, the
        // ball entry is untouched, and the second shot keeps its finished state.
        StoryboardProps.RemoveState(storyboard, house._id, halfBuilt._id);

        Assert.Equal([finished], house.States);
        Assert.Equal([new KeyframeProp(house._id), new KeyframeProp(ball._id)], storyboard.Keyframes[0].Props);
        Assert.Equal([new KeyframeProp(house._id, finished._id)], storyboard.Keyframes[1].Props);
    }

    [Fact]
    public void RemovingAStateOfAPropTheStoryboardDoesNotHoldChangesNothing()
    {
        var house = PropWith("Block house", "Half built");
        var storyboard = StoryboardWith(house);
        storyboard.Keyframes = [new Keyframe { Props = [new KeyframeProp(house._id, house.States[0]._id)] }];

        // The prop id matches nothing, so no state is removed and the shot keeps its state id even
        // though that id is real.
        StoryboardProps.RemoveState(storyboard, Guid.NewGuid(), house.States[0]._id);

        Assert.Single(house.States);
        Assert.Equal([new KeyframeProp(house._id, house.States[0]._id)], storyboard.Keyframes[0].Props);
    }

    [Fact]
    public void CountsEachShotHoldingAPropOnceInWhateverLookAndTheShotsShowingAState()
    {
        var house = PropWith("Block house", "Half built");
        var halfBuilt = house.States[0];
        var storyboard = StoryboardWith(house);
        storyboard.Keyframes =
        [
            new Keyframe { Props = [new KeyframeProp(house._id), new KeyframeProp(house._id, halfBuilt._id)] },
            new Keyframe { Props = [new KeyframeProp(house._id, halfBuilt._id)] },
            new Keyframe { Props = [new KeyframeProp(house._id)] },
            new Keyframe(),
        ];

        // The first shot holds the house twice, in its main look and half built, yet counts once;
        // with shots two and three that makes 3, and the empty fourth shot adds nothing.
        Assert.Equal(3, StoryboardProps.CardsUsing(storyboard, house._id));
        // Only the first two shots show the half-built state, so 2.
        Assert.Equal(2, StoryboardProps.CardsUsingState(storyboard, halfBuilt._id));
    }

    [Fact]
    public void RemovingAPropTakesItOffEveryShotAndLeavesTheOthers()
    {
        var house = PropWith("Block house", "Half built");
        var ball = PropWith("Ball");
        var storyboard = StoryboardWith(house, ball);
        storyboard.Keyframes =
        [
            new Keyframe { Props = [new KeyframeProp(house._id), new KeyframeProp(ball._id), new KeyframeProp(house._id, house.States[0]._id)] },
        ];

        // Both house entries, with and without a state, leave the shot, and the prop leaves the
        // storyboard's list.
        StoryboardProps.Remove(storyboard, house._id);

        Assert.Equal([ball], storyboard.Props);
        Assert.Equal([new KeyframeProp(ball._id)], storyboard.Keyframes[0].Props);
    }

    // Prompts

    [Fact]
    public void ComposesTheMainPromptFromTheLookTheSizeAndTheColourRuleBetweenTheStyleAndItsReference()
    {
        // The style and look carry stray spaces that the composer trims, and the look gains a
        // closing period.
        var storyboard = new Storyboard { BasePrompt = { Style = " Flat pastel illustration. ", ColourRule = ColourRuleMode.On } };
        // The size already ends in "!", so no period is added after it.
        var crane = new Prop { Name = "Crane", Look = " Yellow tin crane ", Size = "the size of a shoebox!" };

        // Each extra line is trimmed and they are joined by single newlines into the last block,
        // after the style-reference block that names the label and file.
        var prompt = PropPromptComposer.ComposeMain(storyboard, crane, new ReferenceImageName("pastel.png", "style reference"),
            [" Made for Acme. ", "Square."]);

        Assert.Equal(
            "Flat pastel illustration.\n\n"
            + "The object: Yellow tin crane.\nSize: the size of a shoebox!\nThe object is not strongly coloured.\n" + Framing + "\n\n"
            + "Match the drawing style of the attached style reference (pastel.png).\n\n"
            + "Made for Acme.\nSquare.",
            prompt);
    }

    [Fact]
    public void TheMainPromptTakesAWrittenPromptAsItIsInPlaceOfTheBuiltOne()
    {
        var storyboard = new Storyboard { BasePrompt = { Style = "Flat pastel illustration.", ColourRule = ColourRuleMode.On } };
        // A written PropPrompt is trimmed only at its ends, keeps its inner newline, and replaces
        // the whole object block, including the colour line and the framing.
        var crane = new Prop { Look = "Yellow tin crane", PropPrompt = "  A yellow crane, photographed\non a table " };

        Assert.Equal("Flat pastel illustration.\n\nA yellow crane, photographed\non a table",
            PropPromptComposer.ComposeMain(storyboard, crane, null, null));
    }

    [Fact]
    public void APropWithNothingWrittenAsksForTheFramingAlone()
    {
        var storyboard = new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.Off } };

        // With no style, look, size, reference or extras and the colour rule Off, no empty blocks
        // or blank lines are left around the framing.
        Assert.Equal(Framing, PropPromptComposer.ComposeMain(storyboard, new Prop(), null, []));
    }

    [Fact]
    public void ComposesAStatePromptThatChangesTheAttachedMainImage()
    {
        var storyboard = new Storyboard { BasePrompt = { Style = "Flat pastel illustration." } };
        // AlwaysColour gives the full-colour line even though the storyboard's rule is not set
        // here.
        var house = new Prop { Name = "Block house", Look = "Red wooden blocks", ColourRule = PropColourRule.AlwaysColour };
        // The state's name and prompt are trimmed; the name is quoted and the prompt gains a
        // period.
        var state = new PropState { Name = " Half built ", Prompt = " The roof is missing " };

        var prompt = PropPromptComposer.ComposeState(storyboard, house, state,
            new ReferenceImageName("block-house.png", "Block house"), new ReferenceImageName("pastel.png", "style reference"), ["Square."]);

        // With a main image attached, the prompt points to that image instead of describing the
        // look.
        Assert.Equal(
            "Flat pastel illustration.\n\n"
            + "The attached image of Block house (block-house.png) shows the object in its main look.\n"
            + "Show the same object in its state \"Half built\", changed only like this: The roof is missing.\n"
            + "Keep everything else about it exactly as it is.\n"
            + "The object is in full colour.\n" + Framing + "\n\n"
            + "Match the drawing style of the attached style reference (pastel.png).\n\n"
            + "Square.",
            prompt);
    }

    [Fact]
    public void AStatePromptWithNoMainImageDescribesTheObjectByItsLookAndSize()
    {
        var storyboard = new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.Off } };
        // The look already ends with a period, so none is added; the size gains one.
        var house = new Prop { Look = "Red wooden blocks.", Size = "knee high" };

        // A state with no name and no prompt leaves the bare sentence "Show the same object in its
        // state."
        Assert.Equal(
            "The object: Red wooden blocks.\nSize: knee high.\n"
            + "Show the same object in its state.\n"
            + "Keep everything else about it exactly as it is.\n" + Framing,
            PropPromptComposer.ComposeState(storyboard, house, new PropState(), null, null, null));
    }

    // Colour

    [Fact]
    public void APropsOwnColourRuleHoldsWhateverTheStoryboardsRuleSays()
    {
        var storyboard = new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.On } };

        // A prop's own rule wins over the storyboard's On here and its Off just below.
        Assert.Equal("The object is in full colour.", ColourRules.LineFor(storyboard, new Prop { ColourRule = PropColourRule.AlwaysColour }));
        Assert.Equal("The object is in black and white.", ColourRules.LineFor(new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.Off } },
            new Prop { ColourRule = PropColourRule.BlackAndWhite }));
    }

    [Fact]
    public void APropFollowingTheStoryboardIsNotStronglyColouredWhileTheStoryboardsRuleIsOn()
    {
        var follows = new Prop();
        // This accent sets only a colour, while the next one also places its colour on Clothing.
        var accented = new CharacterSheet { Name = "Anna", Accent = new CharacterAccent { Colour = "red" } };
        var clothingUnnamed = new CharacterSheet { Name = "Leo", Accent = new CharacterAccent { Colour = "blue", Placement = AccentPlacement.Clothing } };

        // Under Automatic, the colour-only accent makes a following prop "not strongly coloured",
        // while the accent on Clothing gives no line at all.
        Assert.Equal("The object is not strongly coloured.",
            ColourRules.LineFor(new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.Automatic }, CharacterSheets = [accented] }, follows));
        Assert.Equal("",
            ColourRules.LineFor(new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.Automatic }, CharacterSheets = [clothingUnnamed] }, follows));
        // Under Off, no colour line is given whatever the characters carry.
        Assert.Equal("", ColourRules.LineFor(new Storyboard { BasePrompt = { ColourRule = ColourRuleMode.Off }, CharacterSheets = [accented] }, follows));
    }
}
