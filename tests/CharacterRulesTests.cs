/*
 * Checks, without rendering anything, the static rules behind the character jobs.
 * CharacterSheetPromptComposer builds main and outfit prompts, ColourHex normalises colours, and
 * SheetSourceChoice and SheetRedrawComposer decide whether a sheet comes from its Look, a starter
 * image, or another character's sheet. Each test builds its own storyboard and MediaItem rows. Row
 * places files under the storyboard's bin folder. Character appends sheets to the storyboard in
 * call order, and the candidate-order test depends on that order. Expected prompts are spelled out
 * in full, so any change to a word, a trim or a blank line fails a test.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules the character jobs rest on: the three-panel and outfit prompts and the accent
/// sentence they carry, colours as stored, and what a sheet is drawn from: its Look, a starter
/// image, or another character's sheet redrawn.
/// </summary>
public sealed class CharacterRulesTests
{
    /// <summary>
    /// The composer's exact house text. In a main prompt it appears unchanged, as one block.
    /// </summary>
    private const string Template =
        "A character sheet: one image in three panels side by side, all of the same character, on a plain gray background.\n"
        + "Left panel: full body from the front, headless, the panel ending at the neck.\n"
        + "Middle panel: full body from the back, showing the back of the head.\n"
        + "Right panel: chest-up close-up of the face from the front, the only panel that shows the face.\n"
        + "The same person, clothes and proportions in all three panels. No text or labels.";

    /// <summary>
    /// BinFolder matches the path prefix that Row writes.
    /// </summary>
    private readonly Storyboard _storyboard = new() { BinFolder = "presentations/p-001" };

    /// <summary>
    /// IsMissing marks a row whose file is not on disk. Kind is taken from the file's extension.
    /// </summary>
    private static MediaItem Row(string file, bool isMissing = false) => new()
    {
        RelativePath = "presentations/p-001/" + file,
        Kind = FileKindByExtension.Of(file),
        IsMissing = isMissing,
    };

    /// <summary>
    /// The optional image becomes the sheet's own picture through ReferenceMediaItemID, and the
    /// sheet is appended to the storyboard's list.
    /// </summary>
    private CharacterSheet Character(string name, MediaItem? sheetImage = null, string look = "")
    {
        var sheet = new CharacterSheet { Name = name, Look = look, ReferenceMediaItemID = sheetImage?._id };
        _storyboard.CharacterSheets.Add(sheet);
        return sheet;
    }

    /// <summary>
    /// A main prompt with no attached images and no extra lines.
    /// </summary>
    private string Main(CharacterSheet sheet) => CharacterSheetPromptComposer.ComposeMain(_storyboard, sheet, null, null, null);

    // --- The three-panel and outfit prompts ------------------------------------------

    [Fact]
    public void AMainSheetWithNothingWrittenIsTheHouseTemplateAlone()
    {
        var anna = Character("Anna");

        // An empty image list, no starter and blank extra lines add nothing. A Style of only
        // spaces does not count as styled either.
        Assert.Equal(Template, CharacterSheetPromptComposer.ComposeMain(_storyboard, anna, [], null, ["  ", ""]));
        Assert.False(CharacterSheetPromptComposer.IsStyled(new BasePrompt { Style = "   " }));
    }

    [Fact]
    public void AMainSheetPromptIsTheStyleTheTemplateThePersonTheImagesAndTheExtraLinesInBlocks()
    {
        // The padding on the style, on the look and on " Aspect 16:9 " is trimmed, and the empty
        // extra line is dropped.
        _storyboard.BasePrompt.Style = "  Flat ink drawing, muted colours.  ";
        var anna = Character("Anna", look: "  Red coat, short dark hair ");
        anna.Accent = new CharacterAccent { Colour = "#e4572e" };

        string Compose() => CharacterSheetPromptComposer.ComposeMain(_storyboard, anna,
            [new ReferenceImageName("house-style.png", "style reference")],
            new ReferenceImageName("anna-still.png", "starter image"),
            [" Aspect 16:9 ", ""]);
        var prompt = Compose();

        // Blocks in order: style, template, the character (Look with a full stop added, then the
        // accent), the images (starter first, then the style reference, each with its file name),
        // and the extra lines.
        Assert.Equal("Flat ink drawing, muted colours.\n\n"
            + Template + "\n\n"
            + "The character: Red coat, short dark hair.\n"
            + "The character's accent colour, #e4572e, is a soft shape behind the figure.\n\n"
            + "The attached starter image (anna-still.png) shows the character: copy their face, hair, build and clothes from it.\n"
            + "Match the drawing style of the attached style reference (house-style.png).\n\n"
            + "Aspect 16:9", prompt);
        Assert.True(CharacterSheetPromptComposer.IsStyled(_storyboard.BasePrompt));

        // The prompt calls the person by role, so a rename leaves it as it is.
        anna.Name = "Annabel";
        Assert.Equal(prompt, Compose());
    }

    [Fact]
    public void AnOutfitPromptAsksForTheAttachedMainSheetInOtherClothes()
    {
        _storyboard.BasePrompt.Style = "Flat ink drawing.";
        var anna = Character("Anna", look: "Red coat");
        // With the Clothing placement, the accent sentence names the clothing item instead of the
        // shape behind the figure.
        anna.Accent = new CharacterAccent { Colour = "#e4572e", Placement = AccentPlacement.Clothing, Clothing = "her scarf" };
        var outfit = new CharacterVariant { Outfit = " Hi-vis jacket! " };

        // Look ("Red coat") does not appear in an outfit prompt. " Hi-vis jacket! " is trimmed and
        // gets no added full stop, since it already ends with "!".
        Assert.Equal("Flat ink drawing.\n\n"
            + "A character sheet of the character in the attached main sheet (anna-sheet.png), in another outfit.\n"
            + "The same three panels side by side on a plain gray background: full body from the front, headless; "
            + "full body from the back; chest-up close-up of the face from the front.\n"
            + "Keep their face, hair, build and proportions exactly as the main sheet shows them; change only the clothes.\n"
            + "The outfit: Hi-vis jacket!\n"
            + "The character's accent colour, #e4572e, is on one piece of clothing only: her scarf.\n\n"
            + "Aspect 16:9",
            CharacterSheetPromptComposer.ComposeOutfit(_storyboard, anna, outfit,
                [new ReferenceImageName("anna-sheet.png", "main sheet")], ["Aspect 16:9"]));
    }

    [Fact]
    public void AnOutfitPromptWithNoMainSheetOrOutfitYetStillPointsAtTheMainSheet()
    {
        var anna = Character("Anna");

        // No style, no attached image and a blank outfit: the prompt opens on the sheet sentence
        // with no file name in brackets, and has no outfit line.
        var prompt = CharacterSheetPromptComposer.ComposeOutfit(_storyboard, anna, new CharacterVariant { Outfit = "  " }, null, null);

        Assert.StartsWith("A character sheet of the character in the attached main sheet, in another outfit.\n", prompt);
        Assert.EndsWith("change only the clothes.", prompt);
    }

    [Fact]
    public void AnAccentIsSentAsOneSentenceOnlyWhileThereIsAColourAndSomewhereToPutIt()
    {
        var anna = Character("Anna");

        // A blank colour gives no accent sentence, whatever the placement.
        anna.Accent = new CharacterAccent { Colour = "  ", Placement = AccentPlacement.Behind };
        Assert.Equal(Template, Main(anna));

        // A colour with Clothing placement but a blank item also gives no sentence.
        anna.Accent = new CharacterAccent { Colour = "#e4572e", Placement = AccentPlacement.Clothing, Clothing = "  " };
        Assert.Equal(Template, Main(anna));

        // Under Behind the clothing item is not read.
        anna.Accent = new CharacterAccent { Colour = " #e4572e ", Placement = AccentPlacement.Behind, Clothing = "her scarf" };
        Assert.EndsWith("\n\nThe character's accent colour, #e4572e, is a soft shape behind the figure.", Main(anna));
    }

    // --- Colours -----------------------------------------------------------------------

    [Fact]
    public void AColourIsStoredAsHashAndSixLowerCaseDigits()
    {
        // Trimmed, a # added if absent, and lower-cased. A three-digit form has each digit
        // doubled, so "#AbC" becomes "#aabbcc".
        Assert.Equal("#0b93c2", ColourHex.Normalise(" #0B93C2 "));
        Assert.Equal("#0b93c2", ColourHex.Normalise("0b93c2"));
        Assert.Equal("#aabbcc", ColourHex.Normalise("#AbC"));
    }

    [Fact]
    public void AnythingButAColourIsRefused()
    {
        // Five digits, a non-hex "g", blank text and null all give null.
        Assert.Null(ColourHex.Normalise("#0b93c"));
        Assert.Null(ColourHex.Normalise("#0b93cg"));
        Assert.Null(ColourHex.Normalise("  "));
        Assert.Null(ColourHex.Normalise(null));
    }

    // --- What a sheet is drawn from ------------------------------------------------------

    [Fact]
    public void OffersEveryOtherCharactersSheetWhoseImageIsOnDiskInTheStoryboardsOrder()
    {
        // Bea is the character being drawn, so her own sheet is not offered even though its row is
        // on disk.
        var annaSheet = Row("generated/anna-sheet.png");
        var gone = Row("generated/cleo-sheet.png", isMissing: true);
        var dinaSheet = Row("generated/dina-sheet.png");
        var beaSheet = Row("generated/bea-sheet.png");
        var anna = Character("Anna", annaSheet);
        // A character with no sheet image offers nothing.
        Character("Bea-without-a-sheet");
        // Cleo's sheet row is missing from disk, so she is left out.
        Character("Cleo", gone);
        var dina = Character("Dina", dinaSheet);
        var bea = Character("Bea", beaSheet);

        // Only Anna and Dina are offered, in the storyboard's order, each paired with the ID of
        // their sheet's row.
        Assert.Equal(
            [new SheetSourceCandidate(anna._id, annaSheet._id), new SheetSourceCandidate(dina._id, dinaSheet._id)],
            SheetRedrawComposer.Candidates(_storyboard, bea, [annaSheet, gone, dinaSheet, beaSheet]));
    }

    [Fact]
    public void AStarterOnDiskIsWhatTheSheetIsDrawnFromSoAnotherCharactersSheetIsNotOffered()
    {
        var annaSheet = Row("generated/anna-sheet.png");
        var starter = Row("refs/bea-still.png");
        var anna = Character("Anna", annaSheet);
        var bea = Character("Bea", look: "Grey hair in a bun");
        bea.StarterMediaItemID = starter._id;
        MediaItem[] rows = [annaSheet, starter];

        // With the starter on disk there is no choice to offer, so Set ignores the chosen sheet.
        Assert.False(SheetSourceChoice.IsOffered(bea, rows));
        SheetSourceChoice.Set(bea, rows, anna._id);
        Assert.Null(bea.SheetSourceCharacterSheetID);

        // A choice made before the starter was picked is kept, but not used while the starter is there.
        bea.SheetSourceCharacterSheetID = anna._id;
        Assert.Null(SheetSourceChoice.Saved(_storyboard, bea, rows));

        // Once the starter is removed, the kept choice is used again.
        SheetSourceChoice.SetStarter(bea, null);
        Assert.Equal(new SheetSourceCandidate(anna._id, annaSheet._id), SheetSourceChoice.Saved(_storyboard, bea, rows));
    }

    [Fact]
    public void AStarterWhoseFileIsGoneLeavesTheChoiceOpen()
    {
        var annaSheet = Row("generated/anna-sheet.png");
        var starter = Row("refs/bea-still.png", isMissing: true);
        var anna = Character("Anna", annaSheet);
        var bea = Character("Bea");
        bea.StarterMediaItemID = starter._id;
        MediaItem[] rows = [annaSheet, starter];

        // The starter's file is missing, so the choice is offered and Set stores it.
        SheetSourceChoice.Set(bea, rows, anna._id);

        Assert.Equal(anna._id, bea.SheetSourceCharacterSheetID);
        Assert.Equal(new SheetSourceCandidate(anna._id, annaSheet._id), SheetSourceChoice.Saved(_storyboard, bea, rows));
        // Clear removes the stored choice.
        SheetSourceChoice.Clear(bea);
        Assert.Null(bea.SheetSourceCharacterSheetID);
    }

    [Fact]
    public void AChosenSheetThatIsGoneLeavesTheSheetToItsLook()
    {
        var annaSheet = Row("generated/anna-sheet.png");
        var anna = Character("Anna", annaSheet);
        var bea = Character("Bea");
        bea.SheetSourceCharacterSheetID = anna._id;

        // The owner is still listed, but the sheet's file is gone: no source.
        annaSheet.IsMissing = true;
        Assert.Null(SheetSourceChoice.Saved(_storyboard, bea, [annaSheet]));

        annaSheet.IsMissing = false;
        // The file is back, but its owner is no longer on the storyboard: still no source.
        _storyboard.CharacterSheets.Remove(anna);
        Assert.Null(SheetSourceChoice.Saved(_storyboard, bea, [annaSheet]));
    }

    [Fact]
    public void ASheetIsMadeFromTextAloneWithNoGuideNoStarterOnDiskAndNoHouseStyle()
    {
        var annaSheet = Row("generated/anna-sheet.png");
        var starter = Row("refs/bea-still.png", isMissing: true);
        var anna = Character("Anna", annaSheet);
        var bea = Character("Bea");
        bea.StarterMediaItemID = starter._id;
        MediaItem[] rows = [annaSheet, starter];
        // Text only: no chosen sheet, the starter is missing from disk, and the style is empty.
        // Each step below changes one of these three and expects false.
        Assert.True(SheetRedrawComposer.IsTextOnly(_storyboard, bea, rows));

        starter.IsMissing = false;
        Assert.False(SheetRedrawComposer.IsTextOnly(_storyboard, bea, rows));

        starter.IsMissing = true;
        bea.SheetSourceCharacterSheetID = anna._id;
        Assert.False(SheetRedrawComposer.IsTextOnly(_storyboard, bea, rows));

        bea.SheetSourceCharacterSheetID = null;
        _storyboard.BasePrompt.Style = "Flat ink drawing.";
        Assert.False(SheetRedrawComposer.IsTextOnly(_storyboard, bea, rows));
    }

    [Fact]
    public void ARedrawPromptKeepsTheOtherSheetsStyleAndLayoutAndGivesTheNewPersonFromTheLook()
    {
        var annaSheet = Row("generated/anna-sheet.png");
        var style = Row("refs/house-style.png");
        _storyboard.BasePrompt.Style = "Flat ink drawing.";
        _storyboard.BasePrompt.StyleReferenceMediaItemID = style._id;
        var anna = Character("  Anna ", annaSheet);
        var bea = Character("Bea", look: "Grey hair in a bun");
        bea.Accent = new CharacterAccent { Colour = "#2e86ab" };

        // The candidate points at Anna and her sheet's row. Rows give file names and on-disk
        // state, and the last argument gives the extra lines.
        var redraw = SheetRedrawComposer.Compose(_storyboard, bea, new SheetSourceCandidate(anna._id, annaSheet._id),
            [annaSheet, style], ["Aspect 16:9"]);

        // The source sheet's file is named in the redraw sentence. Bea's Look and accent follow as
        // "The new character". The style reference, which is on disk here, gets its own sentence.
        Assert.Equal("Flat ink drawing.\n\n"
            + "Redraw the attached character sheet (anna-sheet.png) as the sheet of a different character.\n"
            + "Keep its drawing style and its layout: the same three panels side by side on a plain gray background, "
            + "the same poses and framing, the front panel headless and the close-up the only panel that shows the face.\n"
            + "Do not copy the person in it: give the new character their own face, hair, build, clothes and colours.\n\n"
            + "The new character: Grey hair in a bun.\n"
            + "The new character's accent colour, #2e86ab, is a soft shape behind the figure.\n\n"
            + "Match the drawing style of the attached style reference (house-style.png).\n\n"
            + "Aspect 16:9", redraw.Text);
        // The sheet's label uses Anna's name trimmed from "  Anna ". Its SubjectID is the owner's
        // ID, while the style reference's SubjectID is the storyboard's ID.
        Assert.Equal(
            [
                new PromptAttachment(annaSheet._id, "Anna's sheet")
                {
                    Kind = PromptAttachmentKind.Image, SubjectID = anna._id, FileName = "anna-sheet.png", IsOnDisk = true,
                },
                new PromptAttachment(style._id, "style reference")
                {
                    Kind = PromptAttachmentKind.BaseReferenceImage, SubjectID = _storyboard._id, FileName = "house-style.png", IsOnDisk = true,
                },
            ],
            redraw.Attachments);
        // Composing a redraw does not store the candidate as Bea's chosen source.
        Assert.Null(bea.SheetSourceCharacterSheetID);
    }

    [Fact]
    public void ARedrawPromptPointsOnlyAtAStyleReferenceThatGoesWithIt()
    {
        var annaSheet = Row("generated/anna-sheet.png");
        var style = Row("refs/house-style.png", isMissing: true);
        _storyboard.BasePrompt.Style = "Flat ink drawing.";
        _storyboard.BasePrompt.StyleReferenceMediaItemID = style._id;
        var bea = Character("Bea");
        // The candidate's owner ID matches no character on the storyboard.
        var ownerGone = new SheetSourceCandidate(Guid.NewGuid(), annaSheet._id);

        var redraw = SheetRedrawComposer.Compose(_storyboard, bea, ownerGone, [annaSheet, style], null);

        // The style reference's file is missing, so the text has no sentence for it. Bea has no
        // Look, so there is no new-character line.
        Assert.DoesNotContain("style reference", redraw.Text);
        Assert.DoesNotContain("The new character:", redraw.Text);
        // The unknown owner gives the fallback label. The missing style reference is still listed,
        // with IsOnDisk false.
        Assert.Equal(["Unnamed character's sheet", "style reference"], redraw.Attachments.Select(attachment => attachment.Label));
        Assert.False(redraw.Attachments[1].IsOnDisk);
        // Of turns these attachments into references, and here only the sheet comes out, not the
        // style reference whose file is missing.
        Assert.Equal([annaSheet._id], ImagePromptReferences.Of([annaSheet, style], redraw.Attachments).Select(reference => reference.MediaItemID));
    }
}
