/*
 * Tests render a RecordSheet with the parameters a character panel gives a character's main sheet.
 * Each test opens the take block through its toggle and drives the block's jobs: showing and
 * copying the next take's name, linking a file found, picked or dropped, noting what was wrong for
 * a retry, recording the tool that made a picture, and revealing the folder. The constructor adds
 * one sheet to the harness storyboard and saves it, so each render starts from a stored sheet with
 * no image. Element ids are built from Takes, and outcomes are read back through the storyboard
 * and media queries. Module is bUnit's JS module interop, which records copyText calls.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The take jobs of a record sheet, through the sheet as a character panel gives it: the take
/// block its "Takes" toggle opens, over the host's stores and a storyboard open in a workspace.
/// </summary>
public sealed class TakeBlockTests : WorkspaceHarness
{
    /// <summary>
    /// The folder takes go under; the picker lists files by their full path below it, and revealing
    /// asks for it.
    /// </summary>
    private const string Generated = "presentations/p-001/generated";

    private readonly CharacterSheet _anna = new() { Name = "Anna", PanelPrompt = "Three panels of Anna, front, side and back." };

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own stored sheet.
    /// </summary>
    public TakeBlockTests()
    {
        Storyboard.CharacterSheets.Add(_anna);
        // A constructor cannot await, so the save is waited on synchronously.
        Save().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Must equal the IDPrefix that Sheet passes: "ch-" and the sheet's id in N format (32 hex
    /// digits, no hyphens).
    /// </summary>
    private string Prefix => $"ch-{_anna._id:N}-";

    /// <summary>
    /// The take block's element id; each of its controls is this id plus a suffix such as "-toggle"
    /// or "-link".
    /// </summary>
    private string Takes => Prefix + "takes";

    private TakeTarget Target => new(TakeTargetKind.Character, _anna._id);

    /// <summary>Anna's sheet as the workspace has it saved now.</summary>
    private async Task<CharacterSheet> SavedAnna() =>
        (await Service<IStoryboardQueries>().ByID(Storyboard._id))!.CharacterSheets.Single(sheet => sheet._id == _anna._id);

    /// <summary>
    /// Reads the stored media row, as opposed to the harness's Media copy.
    /// </summary>
    private async Task<MediaItem> Row(Guid id) => (await Service<IMediaItemQueries>().ByID(id))!;

    /// <summary>Anna's main sheet as the character panel builds it, showing the image it is given.</summary>
    private static void Sheet(ComponentParameterCollectionBuilder<RecordSheet> sheet, CharacterSheet anna, MediaItem? image) => sheet
        .Add(p => p.IDPrefix, $"ch-{anna._id:N}-")
        .Add(p => p.Label, "3-panel sheet for Anna")
        .Add(p => p.DragZone, DragZones.Character(anna._id))
        .Add(p => p.ReferenceID, image?._id)
        .Add(p => p.Image, image)
        .Add(p => p.PromptLabel, "Three-panel prompt")
        .Add(p => p.PromptArea, (RenderFragment)(builder => builder.AddContent(0, anna.PanelPrompt)))
        .Add(p => p.DropHint, "Drop an image here")
        .Add(p => p.TakeTarget, new TakeTarget(TakeTargetKind.Character, anna._id))
        .Add(p => p.TakesSubject, "Anna");

    /// <summary>The sheet with no image yet, its takes opened.</summary>
    private IRenderedComponent<RecordSheet> OpenTakes() => OpenTakes(RenderInWorkspace<RecordSheet>(sheet => Sheet(sheet, _anna, null)));

    private IRenderedComponent<RecordSheet> OpenTakes(IRenderedComponent<RecordSheet> cut)
    {
        // The block renders only after the click, so the element is waited for rather than found
        // at once.
        cut.Find($"#{Takes}-toggle").Click();
        cut.WaitForElement($"#{Takes}");
        return cut;
    }

    /// <summary>The sheet showing a linked image, its takes opened.</summary>
    private async Task<IRenderedComponent<RecordSheet>> OpenLinkedTakes(MediaItem image)
    {
        // Points the workspace sheet at the image and saves it before rendering, so the stored
        // sheet shows a linked take.
        Storyboard.CharacterSheets.Single(sheet => sheet._id == _anna._id).ReferenceMediaItemID = image._id;
        await Save();
        // Media holds the harness's copy of the row, which is what the panel would pass as Image.
        var cut = OpenTakes(RenderInWorkspace<RecordSheet>(sheet => Sheet(sheet, _anna, Media[image._id])));
        // The try-again button shows once a take is linked; waiting for it makes sure the linked
        // view has rendered.
        cut.WaitForElement($"#{Takes}-try-again");
        return cut;
    }

    /// <summary>
    /// The first argument of each copyText call, in call order.
    /// </summary>
    private string[] Copied() =>
        [.. Module.Invocations["copyText"].Select(invocation => (string)invocation.Arguments[0]!)];

    [Fact]
    public async Task ShowsTheNameToSaveTheNextTakeAsAndCopiesIt()
    {
        // copyText answers true only when called with this exact name.
        Module.Setup<bool>("copyText", "character-anna-sheet-take-1.png").SetResult(true);
        var cut = OpenTakes();

        Assert.Equal("When you make it, save it as", cut.Find($"#{Takes}-save-label").TextContent);
        // The shown name carries the folder and a backslash, while the copy is the bare file name
        // and the stored mark uses a forward slash.
        Assert.Equal(@"generated\character-anna-sheet-take-1.png", cut.Find($"#{Takes}-name").TextContent);
        cut.Find($"#{Takes} .vp-take-save-row .vp-copy-button").Click();

        cut.WaitForAssertion(() => Assert.Equal(["character-anna-sheet-take-1.png"], Copied()));
        var saved = await Service<IStoryboardQueries>().ByID(Storyboard._id);
        // The saved storyboard now holds a next-step mark for this sheet with the expected name.
        Assert.Equal("generated/character-anna-sheet-take-1.png", NextStepMarks.Find(saved!, Target)?.ExpectedFileName);
    }

    [Fact]
    public async Task LinksATakeFoundUnderTheExpectedName()
    {
        // The file is added before opening, so the block finds it under the expected name.
        var file = await AddFile("generated/character-anna-sheet-take-1.png");
        var cut = OpenTakes();

        Assert.Contains("Found: character-anna-sheet-take-1.png", cut.Find($"#{Takes}-found").TextContent);
        cut.Find($"#{Takes}-link").Click();

        cut.WaitForElement($"#{Takes}-try-again");
        Assert.Equal(file._id, (await SavedAnna()).ReferenceMediaItemID);
        // The sheet points at the file, and the row becomes take 1 of this sheet with no note.
        Assert.Equal(new MediaTake(Target, 1, null, null), (await Row(file._id)).Take);
    }

    [Fact]
    public async Task LinksATakePickedInThePicker()
    {
        var file = await AddFile("generated/anna-final.png");
        var cut = OpenTakes();

        cut.Find($"#{Takes}-pick").Click();
        // The checkbox's value is the file's full path under the folder; Change(true) ticks it.
        cut.WaitForElement($"input[value='{Generated}/anna-final.png']").Change(true);
        cut.Find(".files-picker-confirm").Click();

        cut.WaitForElement($"#{Takes}-try-again");
        // Confirming closes the picker and links exactly as a found file does.
        Assert.Empty(cut.FindAll(".files-picker"));
        Assert.Equal(file._id, (await SavedAnna()).ReferenceMediaItemID);
        Assert.Equal(new MediaTake(Target, 1, null, null), (await Row(file._id)).Take);
    }

    [Fact]
    public async Task LinksATakeDroppedOnTheWorkspace()
    {
        var file = await AddFile("generated/anna-dropped.png");
        // The sheet is rendered with this handle cascaded, so a drop raised on the handle reaches
        // the block.
        var handle = Handle();
        var cut = OpenTakes(Render<RecordSheet>(sheet =>
        {
            sheet.AddCascadingValue(handle);
            Sheet(sheet, _anna, null);
        }));

        // Raised through the renderer's dispatcher, as a real drop would be.
        await cut.InvokeAsync(() => handle.RaiseTakeDropped(Target, file));

        cut.WaitForElement($"#{Takes}-try-again");
        Assert.Equal(file._id, (await SavedAnna()).ReferenceMediaItemID);
        Assert.Equal(new MediaTake(Target, 1, null, null), (await Row(file._id)).Take);
    }

    [Fact]
    public async Task KeepsWhatWasWrongAndShowsThePromptAgainToCopy()
    {
        var image = await AddFile("generated/anna-first.png");
        var cut = await OpenLinkedTakes(image);

        cut.Find($"#{Takes}-try-again").Click();
        cut.Find($"#{Takes}-wrong").Input("her hair is shoulder-length");
        cut.Find($"#{Takes}-show-prompt").Click();

        // The prompt comes back as Anna's sheet composes it now, not as an earlier prompt stored.
        var retry = CharacterSheetPromptComposer.ComposeMain(Storyboard, _anna, null, null, null) + "\n\n"
                    + "What was wrong with earlier takes, to get right this time:\n- her hair is shoulder-length";
        // The prompt is composed again from the sheet as it stands, then a paragraph listing what
        // was wrong is added.
        cut.WaitForAssertion(() => Assert.Equal(retry, cut.Find($"#{Takes}-prompt").TextContent));
        // The note is saved on the linked row's take.
        Assert.Equal(new MediaTake(Target, 1, "her hair is shoulder-length", null), (await Row(image._id)).Take);
        Module.Setup<bool>("copyText", retry).SetResult(true);
        cut.Find($"#{Takes} .vp-shot-prompt-block .vp-copy-button").Click();
        cut.WaitForAssertion(() => Assert.Equal([retry], Copied()));
    }

    [Fact]
    public async Task TryingAgainOnAPictureTakenForAnotherRecordKeepsTheNoteOnATakeOfThisOne()
    {
        var image = await AddFile("generated/bob-first.png");
        var bob = new TakeTarget(TakeTargetKind.Character, Guid.NewGuid());
        // The picture starts as take 1 of a different character.
        await Service<IMediaTakeCommands>().SetTake(image._id, new MediaTake(bob, 1, null, null));
        // Refreshes the harness's media copy, so the render sees the other character's take.
        await Handle().ReloadMedia();
        var cut = await OpenLinkedTakes(Media[image._id]);

        cut.Find($"#{Takes}-try-again").Click();
        cut.Find($"#{Takes}-wrong").Input("her coat is red");
        cut.Find($"#{Takes}-show-prompt").Click();

        cut.WaitForAssertion(() => Assert.EndsWith("- her coat is red", cut.Find($"#{Takes}-prompt").TextContent));
        // The row's take is replaced by take 1 of this sheet carrying the note, so the note is not
        // left on the other character's take.
        Assert.Equal(new MediaTake(Target, 1, "her coat is red", null), (await Row(image._id)).Take);
    }

    [Fact]
    public async Task RecordsWhichToolMadeThePicture()
    {
        var image = await AddFile("generated/anna-first.png");
        var cut = await OpenLinkedTakes(image);

        cut.Find($"#{Takes}-made-with").Input("Midjourney");
        // The value is committed on blur, not on each keystroke.
        cut.Find($"#{Takes}-made-with").Blur();

        // Both the harness's copy and the stored row get the tool's name.
        cut.WaitForAssertion(() => Assert.Equal("Midjourney", Media[image._id].StyleStamp?.MadeWith));
        Assert.Equal("Midjourney", (await Row(image._id)).StyleStamp?.MadeWith);
    }

    [Fact]
    public void RevealsTheTakesFolder()
    {
        var cut = OpenTakes();

        Assert.Equal("Reveal folder", cut.Find($"#{Takes}-reveal").TextContent);
        cut.Find($"#{Takes}-reveal").Click();

        // Revealing asks for the take folder.
        Assert.Equal([Generated], Revealed);
    }

    [Fact]
    public async Task ACancelledPickChangesNothing()
    {
        var file = await AddFile("generated/anna-final.png");
        var cut = OpenTakes();

        cut.Find($"#{Takes}-pick").Click();
        cut.WaitForElement($"input[value='{Generated}/anna-final.png']").Change(true);
        cut.Find(".files-picker-cancel").Click();

        // Cancelling closes the picker and restores the pick button; the sheet has no image and
        // the row has no take.
        Assert.Empty(cut.FindAll(".files-picker"));
        Assert.NotNull(cut.Find($"#{Takes}-pick"));
        Assert.Null((await SavedAnna()).ReferenceMediaItemID);
        Assert.Null((await Row(file._id)).Take);
    }
}
