/*
 * Runs the location, view and base prompt rules on storyboards built in memory, with no services
 * or rendering, and checks either the text they return or how they change the objects they are
 * given. StoryboardWith and StoryboardWithAccent build the smallest storyboard each fact needs,
 * and the shared Backdrop and StyleReference values are never changed, so no fact depends on
 * another. The prompt facts compare whole strings. They pin down block order, blank-line
 * separators, trimming and when a period is added. The removal facts check every shot's LocationID
 * and LocationViewID after each call.
 */
using TELTATRO.VideoProducerContext.Blick.Components.Locations;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the location and base prompt jobs rest on: how places and views are named, how a
/// backdrop prompt starts and how its closing line follows the place's look, what the backdrop
/// and view prompts say, how views, the main view and places are removed, and how the base prompt
/// is written out with its style check and colour rule.
/// </summary>
public sealed class LocationRulesTests
{
    /// <summary>
    /// Follows the same pattern LocationPrompt.Default produces, with "Kitchen" as the place name,
    /// so the closing-line facts start from the text a new place would carry.
    /// </summary>
    private const string Backdrop = "A backdrop: Kitchen. Empty, nobody in it.";

    /// <summary>
    /// The file name and label both appear in the expected prompts, as "the attached style
    /// reference (earlier-video.png)".
    /// </summary>
    private static readonly ReferenceImageName StyleReference = new("earlier-video.png", "style reference");

    /// <summary>
    /// Shots are added in the order given, and the fact that replaces the main view reads their
    /// view IDs back in that order. Callers may add further locations afterwards.
    /// </summary>
    private static Storyboard StoryboardWith(Location location, params Keyframe[] shots)
    {
        var storyboard = new Storyboard { Title = "Acme" };
        storyboard.Locations.Add(location);
        storyboard.Keyframes.AddRange(shots);
        return storyboard;
    }

    /// <summary>
    /// Only the colour rule and one character sheet's accent are set, so what ColourRules.LineFor
    /// returns can depend on nothing else.
    /// </summary>
    private static Storyboard StoryboardWithAccent(ColourRuleMode rule, CharacterAccent? accent) => new()
    {
        BasePrompt = new BasePrompt { ColourRule = rule },
        CharacterSheets = [new CharacterSheet { Name = "Anna", Accent = accent }],
    };

    [Fact]
    public void PlacesAndViewsAreNamedTrimmedOrAsUnnamed()
    {
        // The surrounding spaces show that both names are trimmed before use.
        var kitchen = new Location { Name = "  Kitchen " };
        var night = new LocationView { Name = " Night" };

        Assert.Equal("Kitchen", LocationNames.Of(kitchen));
        Assert.Equal("Night", LocationNames.ViewOf(night));
        Assert.Equal("Kitchen · Night", LocationNames.View(kitchen, night));
        // A whitespace-only name and a missing name both fall back to the placeholder words,
        // joined with the same " · " separator.
        Assert.Equal("Unnamed location · Unnamed view",
            LocationNames.View(new Location { Name = "  " }, new LocationView()));
    }

    [Fact]
    public void ANewBackdropPromptNamesThePlaceAsEmpty()
    {
        Assert.Equal("A backdrop: Kitchen at dusk. Empty, nobody in it.", LocationPrompt.Default(" Kitchen at dusk "));
        // A name that already ends in a period does not get a second one.
        Assert.Equal("A backdrop: The old mill. Empty, nobody in it.", LocationPrompt.Default("The old mill."));
    }

    [Fact]
    public void TheClosingLineIsAddedRewrittenAndTakenAwayWithTheLook()
    {
        // Going by the calls, the arguments are the prompt, the place name, the previous lighting
        // and mood, then the new lighting and mood. Empty previous values with a new lighting
        // value append a closing line.
        var lit = LocationPrompt.WithClosingLine(Backdrop, "Kitchen", "", "", "dusk", "");
        Assert.Equal(Backdrop + "\nLighting: dusk.", lit);

        // The previous look ("dusk" with no mood) matches the last line, so that line is rewritten
        // in place. Lighting comes before mood.
        var moody = LocationPrompt.WithClosingLine(lit, "Kitchen", "dusk", "", "dusk", "calm");
        Assert.Equal(Backdrop + "\nLighting: dusk. Mood: calm.", moody);

        // A whitespace-only lighting and an empty mood count as no look, so the closing line and
        // its newline are removed.
        Assert.Equal(Backdrop, LocationPrompt.WithClosingLine(moody, "Kitchen", "dusk", "calm", " ", ""));
    }

    [Fact]
    public void APromptWhoseEndWasWrittenByHandKeepsItAndABlankOneStartsAgain()
    {
        // The last line no longer matches the line built from the previous look. The new closing
        // line is therefore appended, and the earlier "Lighting: dusk." line stays.
        const string handWritten = Backdrop + "\nLighting: dusk.\nA cat on the sill.";

        Assert.Equal(handWritten + "\nLighting: noon.",
            LocationPrompt.WithClosingLine(handWritten, "Kitchen", "dusk", "", "noon", ""));
        // A blank prompt is started again from the default backdrop text for the place name, and
        // then given the closing line.
        Assert.Equal(Backdrop + "\nMood: calm.",
            LocationPrompt.WithClosingLine("  ", "Kitchen", "", "", "", "calm"));
    }

    [Fact]
    public void TheBackdropPromptLeadsWithTheStyleAndFillsTheLookFromTheBasePrompt()
    {
        // The place sets lighting but no mood. The expected text keeps "dusk" and takes "Warm"
        // from the base prompt, while the base lighting "Soft daylight" does not appear.
        var kitchen = new Location
        {
            Name = "Kitchen",
            BackdropPrompt = Backdrop + "\nLighting: dusk.",
            Lighting = "dusk",
            Tint = new LocationTint { LineColour = "#1f3a5f", BackgroundColour = "#f4efe6" },
        };
        var storyboard = StoryboardWith(kitchen);
        storyboard.BasePrompt.Style = "Flat colours, thick ink lines.";
        storyboard.BasePrompt.Lighting = "Soft daylight";
        storyboard.BasePrompt.Mood = "Warm";
        storyboard.BasePrompt.ColourRule = ColourRuleMode.On;

        // Expected block order: the style, the backdrop with its look, the tint sentence followed
        // by the colour rule line (the rule is On), the style reference, then the extra lines.
        // Extra lines are trimmed and blank ones dropped.
        Assert.Equal(
            "Flat colours, thick ink lines.\n\n"
            + Backdrop + "\nLighting: dusk.\nMood: Warm.\n\n"
            + "Draw the lines in #1f3a5f and the background in #f4efe6.\n" + ColourRules.Line + "\n\n"
            + "Match the drawing style of the attached style reference (earlier-video.png).\n\n"
            + "Logo in the corner.",
            LocationPrompt.ForBackdrop(storyboard, kitchen, StyleReference, [" Logo in the corner. ", ""]));
    }

    [Fact]
    public void ATintWithOneColourIsLeftOut()
    {
        // Only a line colour is set. With no style, reference or extra lines, the result is the
        // backdrop text alone.
        var kitchen = new Location { Name = "Kitchen", BackdropPrompt = Backdrop, Tint = new LocationTint { LineColour = "#1f3a5f" } };

        Assert.Equal(Backdrop, LocationPrompt.ForBackdrop(StoryboardWith(kitchen), kitchen, null, null));
    }

    [Fact]
    public void AViewPromptDrawsTheAttachedMainImageAgainWithOnlyTheViewsChange()
    {
        var kitchen = new Location
        {
            Name = "Kitchen",
            ReferenceMediaItemID = Guid.NewGuid(),
            Tint = new LocationTint { LineColour = "#1f3a5f", BackgroundColour = "#f4efe6" },
        };
        // The view's prompt is padded with spaces and has no period, and the expected "Change only
        // this:" line shows it trimmed and ended with one.
        var night = new LocationView { Name = "Night", Prompt = " Blue night light ", Lighting = "Moonlight", Mood = "Lonely" };
        kitchen.Views.Add(night);
        var storyboard = StoryboardWith(kitchen);
        storyboard.BasePrompt.Style = "Flat colours, thick ink lines.";
        // With ReferenceMediaItemID set, the place's main picture comes back to attach, labelled
        // "main image".
        var main = LocationPrompt.MainImageToAttach(kitchen)!;

        Assert.Equal((kitchen.ReferenceMediaItemID!.Value, "main image"), (main.MediaItemID, main.Label));
        // The file name in parentheses comes from the ReferenceImageName passed in, not from the
        // place. Lighting and mood are the view's own. No colour rule line follows the tint
        // sentence here.
        Assert.Equal(
            "Flat colours, thick ink lines.\n\n"
            + "Draw the place in the attached main image (location-kitchen.png) again: the same backdrop from the same side, empty, nobody in it.\n"
            + "Change only this: Blue night light.\nLighting: Moonlight. Mood: Lonely.\n\n"
            + "Draw the lines in #1f3a5f and the background in #f4efe6.\n\n"
            + "Match the drawing style of the attached style reference (earlier-video.png).\n\n"
            + "Logo in the corner.",
            LocationPrompt.ForView(storyboard, kitchen, night, new ReferenceImageName("location-kitchen.png", main.Label),
                StyleReference, ["Logo in the corner."]));
    }

    [Fact]
    public void AViewPromptWithNoMainImageYetStillPointsAtIt()
    {
        var kitchen = new Location { Name = "Kitchen" };
        var night = new LocationView { Name = "Night" };
        kitchen.Views.Add(night);

        // No main picture is stored, so there is nothing to attach.
        Assert.Null(LocationPrompt.MainImageToAttach(kitchen));
        // Passing no image name drops the parenthesised file name. A view with no prompt or look
        // adds no "Change only this" or look line.
        Assert.Equal(
            "Draw the place in the attached main image again: the same backdrop from the same side, empty, nobody in it.",
            LocationPrompt.ForView(StoryboardWith(kitchen), kitchen, night, null, null, null));
    }

    [Fact]
    public void AViewsBlankLookFollowsThePlaceThenTheBasePrompt()
    {
        // Values are tagged with their source. A place inherits from the base prompt (Default). A
        // view first takes the place's trimmed value (Location), and otherwise the base prompt's.
        var basePrompt = new BasePrompt { Lighting = "Soft daylight", Mood = "Warm" };
        var kitchen = new Location { Lighting = " dusk " };

        var location = KeyframeLook.InheritedByLocation(basePrompt);
        var view = KeyframeLook.InheritedByView(basePrompt, kitchen);

        Assert.Equal(new LookValue("Soft daylight", LookSource.Default), location.Lighting);
        Assert.Equal(new LookValue("dusk", LookSource.Location), view.Lighting);
        Assert.Equal(new LookValue("Warm", LookSource.Default), view.Mood);
        // When neither the place nor the base prompt has a mood, the result is LookValue.Empty.
        Assert.Equal(LookValue.Empty, KeyframeLook.InheritedByView(new BasePrompt(), new Location()).Mood);
    }

    [Fact]
    public void AViewReplacingTheMainGivesItsPictureAndTakesItsShots()
    {
        var nightPicture = Guid.NewGuid();
        var kitchen = new Location { Name = "Kitchen", BackdropPrompt = Backdrop, ReferenceMediaItemID = Guid.NewGuid() };
        var morning = new LocationView { Name = "Morning" };
        var night = new LocationView { Name = "Night", Prompt = "Blue night light", MediaItemID = nightPicture };
        kitchen.Views.AddRange([morning, night]);
        var onMain = new Keyframe { LocationID = kitchen._id };
        var onNight = new Keyframe { LocationID = kitchen._id, LocationViewID = night._id };
        var onMorning = new Keyframe { LocationID = kitchen._id, LocationViewID = morning._id };
        var storyboard = StoryboardWith(kitchen, onMain, onNight, onMorning);
        // Before the swap, only the shot with no view ID counts as on the main view, giving 1.
        Assert.Equal(1, LocationViews.ShotsOnMain(storyboard, kitchen._id));

        // Night's picture becomes the place's picture and night leaves Views. Its shots return to
        // the main view, and the backdrop prompt is left as it was.
        LocationViews.ReplaceMain(storyboard, kitchen._id, night._id);

        Assert.Equal(nightPicture, kitchen.ReferenceMediaItemID);
        Assert.Equal([morning], kitchen.Views);
        Assert.Equal(Backdrop, kitchen.BackdropPrompt);
        Assert.Equal([null, null, morning._id], storyboard.Keyframes.Select(shot => shot.LocationViewID));
        // The shot that was on night now has a null view ID, so the count rises from 1 to 2.
        Assert.Equal(2, LocationViews.ShotsOnMain(storyboard, kitchen._id));

        // Morning has no picture, so the place's picture becomes null rather than keeping night's.
        LocationViews.ReplaceMain(storyboard, kitchen._id, morning._id);

        Assert.Null(kitchen.ReferenceMediaItemID);
        Assert.Empty(kitchen.Views);
    }

    [Fact]
    public void RemovingAViewOrAPlaceSendsItsShotsBackToTheMainOrToNoPlace()
    {
        var kitchen = new Location { Name = "Kitchen" };
        var night = new LocationView { Name = "Night" };
        var morning = new LocationView { Name = "Morning" };
        kitchen.Views.AddRange([night, morning]);
        var garden = new Location { Name = "Garden" };
        var onNight = new Keyframe { LocationID = kitchen._id, LocationViewID = night._id };
        var onMorning = new Keyframe { LocationID = kitchen._id, LocationViewID = morning._id };
        var inGarden = new Keyframe { LocationID = garden._id };
        var storyboard = StoryboardWith(kitchen, onNight, onMorning, inGarden);
        storyboard.Locations.Add(garden);

        // Shots on the removed view keep their place and lose only the view ID. Shots on other
        // views are untouched.
        LocationViews.Remove(storyboard, kitchen._id, night._id);

        Assert.Equal([morning], kitchen.Views);
        Assert.Equal((kitchen._id, (Guid?)null), (onNight.LocationID, onNight.LocationViewID));
        Assert.Equal(morning._id, onMorning.LocationViewID);

        // Removing the place clears both IDs on its shots. The garden shot keeps its place.
        Locations.Remove(storyboard, kitchen._id);

        Assert.Equal([garden], storyboard.Locations);
        Assert.All([onNight, onMorning], shot => Assert.Equal(((Guid?)null, (Guid?)null), (shot.LocationID, shot.LocationViewID)));
        Assert.Equal(garden._id, inGarden.LocationID);
    }

    [Fact]
    public void RemovalsOfWhatIsNotThereChangeNothing()
    {
        var kitchen = new Location { Name = "Kitchen", ReferenceMediaItemID = Guid.NewGuid() };
        var night = new LocationView { Name = "Night" };
        kitchen.Views.Add(night);
        var onNight = new Keyframe { LocationID = kitchen._id, LocationViewID = night._id };
        var storyboard = StoryboardWith(kitchen, onNight);
        var picture = kitchen.ReferenceMediaItemID;

        // The location ID matches no place, so the view stays.
        LocationViews.Remove(storyboard, Guid.NewGuid(), night._id);
        // The view ID matches no view, so the picture, views and shots all stay as they were.
        LocationViews.ReplaceMain(storyboard, kitchen._id, Guid.NewGuid());

        Assert.Equal([night], kitchen.Views);
        Assert.Equal(picture, kitchen.ReferenceMediaItemID);
        Assert.Equal(night._id, onNight.LocationViewID);
    }

    [Fact]
    public void TheBasePromptIsWrittenOutBlockByBlockLeavingBlankFieldsOut()
    {
        // Setting already ends in "!", and the expected line shows no period added after it.
        var basePrompt = new BasePrompt
        {
            Style = " Flat colours, thick ink lines. ",
            Subject = "A plumber and her van",
            Setting = "A small town in autumn!",
            Mood = "Cheerful",
            CameraControl = new CameraControl { ShotType = "Medium shot", Lens = "35mm" },
            Negative = "text, logos",
        };

        // Blocks, separated by blank lines: the trimmed style, labelled content lines, camera
        // lines, "Avoid:", then the extra lines. Blank fields and blank extra lines produce
        // nothing.
        Assert.Equal(
            "Flat colours, thick ink lines.\n\n"
            + "Subject: A plumber and her van.\nSetting: A small town in autumn!\nMood: Cheerful.\n\n"
            + "Shot type: Medium shot.\nLens: 35mm.\n\n"
            + "Avoid: text, logos.\n\n"
            + "Logo in the corner.",
            BasePromptComposer.Compose(basePrompt, [" Logo in the corner. ", " "]));
        // Only a whitespace-only Action is set, so every block is empty and the result is the
        // empty string.
        Assert.Equal("", BasePromptComposer.Compose(new BasePrompt { Action = "  " }));
    }

    [Fact]
    public void AStyleWrittenAsTheSubjectIsMovedToTheStyle()
    {
        var basePrompt = new BasePrompt { Style = "Thick ink lines\n", Subject = " Watercolour illustration, muted " };

        // The trimmed subject is appended to the style on its own line. The style's trailing
        // newline is not doubled, the subject is cleared, and the call returns true.
        Assert.True(BasePromptStyle.MoveSubjectToStyle(basePrompt));
        Assert.Equal(("Thick ink lines\nWatercolour illustration, muted", ""), (basePrompt.Style, basePrompt.Subject));

        var empty = new BasePrompt { Subject = "Pixel art" };
        // With an empty style, the moved subject becomes the whole style.
        Assert.True(BasePromptStyle.MoveSubjectToStyle(empty));
        Assert.Equal("Pixel art", empty.Style);
    }

    [Fact]
    public void ASubjectThatNamesWhatIsShownStaysTheSubject()
    {
        var basePrompt = new BasePrompt { Style = "Thick ink lines", Subject = "A plumber and her van" };

        // A subject naming what is shown is not taken for a style, so the move returns false and
        // changes nothing.
        Assert.False(BasePromptStyle.SubjectLooksLikeStyle(basePrompt));
        Assert.False(BasePromptStyle.MoveSubjectToStyle(basePrompt));
        Assert.Equal(("Thick ink lines", "A plumber and her van"), (basePrompt.Style, basePrompt.Subject));
    }

    [Fact]
    public void TheColourRuleLineIsCarriedWhenOnOrWhileACharacterHasAnAccentToSend()
    {
        // This accent sets no placement. The next one is placed on clothing but names no item.
        var behind = new CharacterAccent { Colour = "#d7263d" };
        var clothingWithNoItem = new CharacterAccent { Colour = "#d7263d", Placement = AccentPlacement.Clothing };

        // On gives the line even when no character has an accent.
        Assert.Equal(ColourRules.Line, ColourRules.LineFor(StoryboardWithAccent(ColourRuleMode.On, null)));
        Assert.Equal(ColourRules.Line, ColourRules.LineFor(StoryboardWithAccent(ColourRuleMode.Automatic, behind)));
        // Under Automatic, a clothing accent without an item gives no line. Off gives no line even
        // for an accent that Automatic would send.
        Assert.Equal("", ColourRules.LineFor(StoryboardWithAccent(ColourRuleMode.Automatic, clothingWithNoItem)));
        Assert.Equal("", ColourRules.LineFor(StoryboardWithAccent(ColourRuleMode.Off, behind)));
    }
}
