/*
 * These tests check FixUpPromptComposer.Compose against a storyboard with one character, Anna,
 * whose main sheet has a picture, as does one of her two outfits. The Compose helper wraps kind,
 * person and text in a FixUpChange, passes the shot's id as the image to fix, and supplies the
 * three media rows unless a test gives its own. The tests cover when nothing is returned, the
 * exact wording, attachment order, labels and subjects, and how a sheet file that is not on disk
 * or a character that is gone changes the words.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The fix-up prompt: one change to a picture, with the picture attached first and the person's
/// sheet after it where the change is about a person.
/// </summary>
public sealed class FixUpPromptComposerTests
{
    /// <summary>
    /// Every row lives under "p/generated/"; the prompt names only the file name after the folders.
    /// </summary>
    private readonly MediaItem _shot = Row("shot-3-start-take-2.png");
    private readonly MediaItem _annaSheet = Row("character-anna-sheet-take-1.png");
    private readonly MediaItem _hiVis = Row("character-anna-hi-vis-take-1.png");
    private readonly Storyboard _storyboard = new() { BasePrompt = new BasePrompt { Style = "Flat colour, thick ink lines" } };
    private readonly CharacterSheet _anna;
    /// <summary>
    /// Padded with spaces and without a picture, so the main sheet is used for it.
    /// </summary>
    private readonly CharacterVariant _raincoat = new() { Outfit = " raincoat " };
    private readonly CharacterVariant _hiVisOutfit;

    public FixUpPromptComposerTests()
    {
        // This outfit has its own picture, which a redraw in it attaches in place of the main
        // sheet.
        _hiVisOutfit = new CharacterVariant { Outfit = "hi-vis", MediaItemID = _hiVis._id };
        _anna = new CharacterSheet
        {
            Name = "Anna",
            FriendlyID = "anna",
            ReferenceMediaItemID = _annaSheet._id,
            Variants = [_raincoat, _hiVisOutfit],
        };
        // Anna's FriendlyID, "anna", is the name the prompts use, not Name.
        _storyboard.CharacterSheets.Add(_anna);
    }

    private static MediaItem Row(string name) => new() { RelativePath = "p/generated/" + name, Kind = FileKind.Image };

    /// <summary>
    /// Rows given by a test replace the whole default list, so the shot itself can be absent from
    /// them.
    /// </summary>
    private FixUpPrompt? Compose(FixUpKind kind, KeyframeCharacter? person, string text, params MediaItem[] rows) =>
        FixUpPromptComposer.Compose(_storyboard, new FixUpChange(kind, person, text), _shot._id,
            rows.Length > 0 ? rows : [_shot, _annaSheet, _hiVis]);

    [Fact]
    public void WritesNothingUntilTheChangeHasItsWordsAndItsPerson()
    {
        var anna = new KeyframeCharacter(_anna._id);

        // Whitespace-only words count as none for an expression change.
        Assert.Null(Compose(FixUpKind.Expression, anna, "   "));
        Assert.Null(Compose(FixUpKind.Lighting, null, ""));
        // A redraw needs a person but no words.
        Assert.Null(Compose(FixUpKind.Redraw, null, ""));
        Assert.NotNull(Compose(FixUpKind.Redraw, anna, ""));
    }

    [Fact]
    public void RedrawsAPersonFromTheOutfitPictureWithThePictureToFixFirst()
    {
        var prompt = Compose(FixUpKind.Redraw, new KeyframeCharacter(_anna._id, _hiVisOutfit._id), "")!;

        Assert.Equal(
            "Edit the first attached image (shot-3-start-take-2.png).\n"
            + "Change only one thing: redraw anna exactly as their character sheet shows them.\n"
            + "The second attached image (character-anna-hi-vis-take-1.png) is anna's character sheet in the hi-vis outfit: "
            + "match their face, hair, build and clothes to it.\n"
            + "Keep everything else exactly as it is: the framing, the setting, anna's pose and place in the picture, "
            + "the other people, the lighting and the style.\n"
            + "Style: Flat colour, thick ink lines.",
            prompt.Text);
        // The shot comes first as an Image attachment with its own id as subject, then the outfit
        // picture as a Character attachment with Anna's id.
        Assert.Equal(
            [
                (_shot._id, FixUpPromptComposer.ImageLabel, PromptAttachmentKind.Image, _shot._id),
                (_hiVis._id, "anna · hi-vis", PromptAttachmentKind.Character, _anna._id),
            ],
            prompt.Attachments.Select(attachment => ((Guid)attachment.MediaItemID!, attachment.Label, attachment.Kind, attachment.SubjectID)));
    }

    [Fact]
    public void GivesANewExpressionAgainstTheMainSheetWhereTheOutfitHasNoPicture()
    {
        // The words are trimmed, and the raincoat has no picture, so Anna's main sheet is attached
        // labelled just "anna".
        var prompt = Compose(FixUpKind.Expression, new KeyframeCharacter(_anna._id, _raincoat._id), " a small, tired smile ")!;

        Assert.Contains("Change only one thing: change anna's expression to a small, tired smile.\n"
            + "The second attached image (character-anna-sheet-take-1.png) is anna's character sheet: keep their face as it is there.\n"
            + "Keep everything else exactly as it is: the framing, the setting, anna's pose, the other people, the lighting and the style.",
            prompt.Text);
        Assert.Equal(["image to fix", "anna"], prompt.Attachments.Select(attachment => attachment.Label));
    }

    [Fact]
    public void LeavesASheetThatIsNotOnDiskOutOfTheWordsButInTheAttachments()
    {
        var missing = Row("character-anna-sheet-take-1.png");
        // Same id as Anna's sheet but marked missing, and it is the only row given.
        missing._id = _annaSheet._id;
        missing.IsMissing = true;

        var prompt = Compose(FixUpKind.Redraw, new KeyframeCharacter(_anna._id), "", missing)!;

        Assert.StartsWith("Edit the first attached image.\nChange only one thing: redraw anna", prompt.Text);
        Assert.DoesNotContain("second attached image", prompt.Text);
        // The shot, absent from the rows, is not on disk and has no file name; the missing sheet
        // is still attached.
        Assert.Equal([(false, ""), (false, "character-anna-sheet-take-1.png")],
            prompt.Attachments.Select(attachment => (attachment.IsOnDisk, attachment.FileName)));
    }

    [Fact]
    public void NamesThePersonPlainlyWhenTheirSheetIsGone()
    {
        // An id that matches no sheet turns the person into "the person", and only the shot is
        // attached.
        var prompt = Compose(FixUpKind.Redraw, new KeyframeCharacter(Guid.NewGuid()), "")!;

        Assert.Contains("redraw the person exactly as their character sheet shows them.", prompt.Text);
        Assert.Single(prompt.Attachments);
    }

    [Fact]
    public void ChangesTheLightingOrOneOtherThingInTheWritersWordsAndKeepsTheRest()
    {
        // An empty style leaves out the closing Style line.
        _storyboard.BasePrompt.Style = "";

        var lighting = Compose(FixUpKind.Lighting, null, "warm late-afternoon light from the left")!;
        Assert.Equal(
            "Edit the first attached image (shot-3-start-take-2.png).\n"
            + "Change only one thing: change the lighting to warm late-afternoon light from the left.\n"
            + "Keep everything else exactly as it is: the framing, the setting, the people, their poses and expressions, and the style.",
            lighting.Text);

        // Other uses the writer's words as given, and its person adds no attachment.
        var other = Compose(FixUpKind.Other, new KeyframeCharacter(_anna._id), "Take the lamp off the desk!")!;
        Assert.Contains("Change only one thing: Take the lamp off the desk!\n"
            + "Keep everything else exactly as it is: the framing, the setting, the people, their poses and expressions, the lighting and the style.",
            other.Text);
        Assert.Single(other.Attachments);
    }
}
