/*
 * Renders RecordSheet inside the workspace harness for one character's main sheet, passing the
 * same parameters the character panel gives it. The character is saved to the store first. Tests
 * drive the sheet through clicks and inputs, then read back the stored storyboard, the calls
 * recorded on the script module, and the outbox of sent prompts. They cover the notice that the
 * picture is out of date, linking from takes, showing the prompt, enlarging the picture, the
 * edit-prompt dialog, and copying and sending. AddAnna or AnnaWithSheetPicture must run before
 * anything reads the character, its prefix or its target.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The record sheet's jobs on a character's main sheet, with the parameters the character panel
/// gives it: the sheet's picture, its take target, and a prompt area holding the composed prompt
/// block, inside a workspace over the host's stand-ins.
/// </summary>
public sealed class RecordSheetTests : WorkspaceHarness
{
    private const string Look = "Red coat, short dark hair";
    private const string PanelPrompt = "Three panels of Anna on white: front, side and back.";

    public RecordSheetTests()
    {
        // Copy buttons await this script call, so it is set up to report success.
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>
    /// Single throws unless there is exactly one sheet, which is why every test adds exactly one
    /// character first.
    /// </summary>
    private CharacterSheet Anna => Storyboard.CharacterSheets.Single();

    /// <summary>
    /// The N format writes the id as 32 hex digits without hyphens; every element id the sheet
    /// renders starts with this prefix.
    /// </summary>
    private string Prefix => $"ch-{Anna._id:N}-";

    /// <summary>
    /// The sheet and its prompt block get the same target, so prompts sent from either are sent to
    /// the same character sheet.
    /// </summary>
    private TakeTarget SheetTarget => new(TakeTargetKind.Character, Anna._id);

    private async Task AddAnna()
    {
        Storyboard.CharacterSheets.Add(new CharacterSheet
        {
            Name = "Anna",
            FriendlyID = "anna",
            Look = Look,
            PanelPrompt = PanelPrompt,
        });
        // The character is saved so the store and the in-memory storyboard agree before anything
        // renders.
        await Save();
    }

    /// <summary>Anna with her sheet picture linked and stamped, as a link leaves it.</summary>
    private async Task<MediaItem> AnnaWithSheetPicture()
    {
        await AddAnna();
        var picture = await AddFile("generated/character-anna-sheet-take-1.png");
        Anna.ReferenceMediaItemID = picture._id;
        // The stamp records the texts the picture was made from, so a later change to the look
        // marks the picture out of date.
        PictureStamps.StampLinked(Storyboard, picture._id);
        await Save();
        return picture;
    }

    /// <summary>The main sheet as the character panel builds it, committing through the save.</summary>
    private IRenderedComponent<RecordSheet> RenderSheet(MediaItem? picture, bool withPromptArea = true) =>
        RenderInWorkspace<RecordSheet>(p =>
        {
            // OnCommitNow is the harness save, so a commit from the sheet reaches the store that
            // the confirm test reads back.
            p.Add(x => x.IDPrefix, Prefix)
                .Add(x => x.Label, "3-panel sheet for Anna")
                .Add(x => x.DragZone, DragZones.Character(Anna._id))
                .Add(x => x.ReferenceID, picture?._id)
                .Add(x => x.Image, picture)
                .Add(x => x.PromptLabel, "Three-panel prompt")
                .Add(x => x.DropHint, "Drop an image tile here, pick one, or use a tile's menu: Use as 3-panel sheet.")
                .Add(x => x.OnCommitNow, Save)
                .Add(x => x.TakeTarget, SheetTarget)
                .Add(x => x.TakesSubject, "Anna");
            // Without a prompt area the sheet falls back to a prompt field of its own, which the
            // last test checks.
            if (withPromptArea)
            {
                p.Add<ShotPromptBlock>(x => x.PromptArea, block => block
                    .Add(x => x.Title, "Three-panel prompt")
                    .Add(x => x.Text, Anna.PanelPrompt)
                    .Add(x => x.BodyID, Prefix + "prompt")
                    .Add(x => x.Hint, "Paste into the image tool; then link the result as Anna's sheet.")
                    .Add(x => x.CopyAccessibleName, "Copy the three-panel prompt for Anna")
                    .Add(x => x.IsTall, true)
                    .Add(x => x.SendTarget, SheetTarget));
            }
        });

    /// <summary>
    /// The change is saved through the handle, so the stored look now differs from the stamped
    /// text.
    /// </summary>
    private Task EditLook(string look) =>
        Handle().ChangeAndSave(storyboard => storyboard.CharacterSheets.Single().Look = look);

    /// <summary>
    /// Single fails unless exactly one copy happened; the copied text is the call's first argument.
    /// </summary>
    private string Copied() => (string)Module.Invocations["copyText"].Single().Arguments[0]!;

    /// <summary>
    /// Each outbox entry is JSON whose Prompt property holds the text that was sent.
    /// </summary>
    private string[] SentPrompts() =>
        [.. Outbox().Select(send => JsonDocument.Parse(send).RootElement.GetProperty("Prompt").GetString()!)];

    [Fact]
    public async Task ConfirmsThatThePictureStillMatchesItsChangedText()
    {
        var picture = await AnnaWithSheetPicture();
        await EditLook("Blue coat, short dark hair");
        var cut = RenderSheet(picture);

        var notice = cut.Find($"#{Prefix}picture-out-of-date");
        // The notice shows the stamped look beside the current one.
        Assert.Contains(Look, notice.QuerySelector("[data-picture-was]")!.TextContent);
        Assert.Contains("Blue coat, short dark hair", notice.QuerySelector("[data-picture-now]")!.TextContent);

        // Confirming re-stamps the picture with the current text, so the notice goes away.
        cut.Find($"#{Prefix}picture-out-of-date-confirm").Click();

        Assert.Empty(cut.FindAll($"#{Prefix}picture-out-of-date"));
        var stored = (await Service<IStoryboardQueries>().ByID(Storyboard._id))!.CharacterSheets.Single().PictureStamp!;
        Assert.Equal("Blue coat, short dark hair", stored.Texts.Single().Text);
        Assert.Equal("Screen", stored.StampedBy);
        // The new stamp is marked "Screen" and takes its time from the harness clock.
        Assert.Equal(Time.GetUtcNow(), stored.StampedAt);
    }

    [Fact]
    public async Task MakingANewPictureOpensThePromptAndFocusesItsSendButton()
    {
        var picture = await AnnaWithSheetPicture();
        await EditLook("Blue coat, short dark hair");
        var cut = RenderSheet(picture);
        // The prompt body starts closed.
        Assert.Empty(cut.FindAll($"#{Prefix}prompt-body"));

        cut.Find($"#{Prefix}picture-out-of-date-make-new").Click();

        Assert.NotNull(cut.Find($"#{Prefix}prompt-body #{Prefix}prompt-send:not([disabled])"));
        var focus = Module.Invocations["focusFirstIn"].Single();
        Assert.Equal($"{Prefix}prompt-body", focus.Arguments[0]);
        // Making a new picture opens the prompt and asks the script module to focus the first
        // enabled send button inside its body.
        Assert.Equal(".vp-send-button:not([disabled])", ((string[])focus.Arguments[1]!)[0]);
    }

    [Fact]
    public async Task APictureLinkedFromItsTakesIsFlaggedOnceItsTextChanges()
    {
        await AddAnna();
        var picture = await AddFile("generated/character-anna-sheet-take-1.png");
        // The sheet starts with no picture, so the link has to come from the takes list.
        var cut = RenderSheet(null);
        cut.Find($"#{Prefix}takes-toggle").Click();
        cut.WaitForElement($"#{Prefix}takes-link").Click();
        cut.WaitForAssertion(() => Assert.Equal(picture._id, Anna.ReferenceMediaItemID));
        // The new picture is passed in as the panel would, and no notice appears, which shows that
        // linking stamped the picture's texts.
        cut.Render(p => p.Add(x => x.ReferenceID, picture._id).Add(x => x.Image, picture));
        Assert.Empty(cut.FindAll($"#{Prefix}picture-out-of-date"));

        await EditLook("Blue coat, short dark hair");
        // The sheet is rendered again so it reads the changed look.
        cut.Render();

        Assert.Contains("The Look text changed after this picture was made.",
            cut.Find($"#{Prefix}picture-out-of-date").TextContent);
    }

    [Fact]
    public async Task ShowsAndHidesThePrompt()
    {
        var cut = RenderSheet(await AnnaWithSheetPicture());
        var toggle = cut.Find($"#{Prefix}prompt-toggle");
        Assert.Equal("Show prompt", toggle.TextContent.Trim());

        toggle.Click();
        Assert.Equal("Hide prompt", cut.Find($"#{Prefix}prompt-toggle").TextContent.Trim());
        // The toggle reports its open state through aria-expanded as well as its label.
        Assert.Equal("true", cut.Find($"#{Prefix}prompt-toggle").GetAttribute("aria-expanded"));
        Assert.Equal(PanelPrompt, cut.Find($"#{Prefix}prompt-body #{Prefix}prompt").TextContent);

        cut.Find($"#{Prefix}prompt-toggle").Click();
        Assert.Empty(cut.FindAll($"#{Prefix}prompt-body"));
        Assert.Equal("Show prompt", cut.Find($"#{Prefix}prompt-toggle").TextContent.Trim());
    }

    [Fact]
    public async Task EnlargesThePictureOnADoubleClickOrEnterAndClosesIt()
    {
        var picture = await AnnaWithSheetPicture();
        var cut = RenderSheet(picture);

        // A single mouse click carries Detail 1 and must not enlarge the picture.
        cut.Find($"#{Prefix}enlarge").Click(new MouseEventArgs { Detail = 1 });
        Assert.Empty(cut.FindAll($"#{Prefix}enlarged"));

        cut.Find($"#{Prefix}enlarge").DoubleClick();
        Assert.Equal(picture._id.ToString(), cut.Find($"#{Prefix}enlarged").GetAttribute("data-media-id"));
        // The dialog title joins the sheet's label and the picture's file name with a middle dot.
        Assert.Equal("3-panel sheet for Anna · character-anna-sheet-take-1.png", cut.Find(".vp-modal-title").TextContent);

        cut.Find(".vp-modal-close").Click();
        Assert.Empty(cut.FindAll($"#{Prefix}enlarged"));

        // Enter on the button arrives as a click with no mouse detail.
        cut.Find($"#{Prefix}enlarge").Click(new MouseEventArgs { Detail = 0 });
        Assert.NotNull(cut.Find($"#{Prefix}enlarged"));
    }

    [Fact]
    public async Task WritesAFixUpPromptForThePictureThenCopiesAndSendsIt()
    {
        var cut = RenderSheet(await AnnaWithSheetPicture());
        await cut.Find($"#{Prefix}fix-up").ClickAsync(new());
        // The dialog shows a waiting state before any change is chosen.
        Assert.NotNull(cut.Find($"#{FixUpPromptDialog.WaitingID}"));

        await cut.Find($"#{FixUpPromptDialog.ExpressionID}").ChangeAsync(new() { Value = true });
        await cut.Find($"#{FixUpPromptDialog.ExpressionTextID}").InputAsync(new() { Value = "a small, tired smile" });
        var prompt = cut.Find($"#{FixUpPromptDialog.PromptBodyID}").TextContent;
        // The prompt names the picture's file, and the character appears as "anna", spelled like
        // the FriendlyID and not the Name.
        Assert.StartsWith("Edit the first attached image (character-anna-sheet-take-1.png).\n"
            + "Change only one thing: change anna's expression to a small, tired smile.", prompt);

        await cut.Find(".vp-modal-card .vp-copy-button").ClickAsync(new());
        // The copied text and the sent text must both equal the prompt the dialog shows.
        cut.WaitForAssertion(() => Assert.Equal(prompt, Copied()));

        await cut.Find($"#{FixUpPromptDialog.PromptBodyID}-send").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal([prompt], SentPrompts()));

        await cut.Find("#vp-fix-close").ClickAsync(new());
        Assert.Empty(cut.FindAll(".vp-modal-card"));
    }

    [Fact]
    public async Task CopiesAndSendsThePromptItsPromptAreaHolds()
    {
        var cut = RenderSheet(await AnnaWithSheetPicture());
        cut.Find($"#{Prefix}prompt-toggle").Click();

        // The copy button inside the prompt body copies the prompt area's text, the saved panel
        // prompt.
        cut.Find($"#{Prefix}prompt-body .vp-copy-button").Click();
        Assert.Equal(PanelPrompt, Copied());

        cut.Find($"#{Prefix}prompt-send").Click();
        cut.WaitForAssertion(() => Assert.Equal([PanelPrompt], SentPrompts()));
    }

    [Fact]
    public async Task SendingItsOwnPromptFieldWithNothingInItSendsNothing()
    {
        await AddAnna();
        var cut = RenderSheet(null, withPromptArea: false);
        var send = cut.Find($"#{Prefix}prompt-send");
        // With no prompt area the sheet's own field is empty, and its send button reports that
        // through data-send-state.
        Assert.Equal("empty", send.GetAttribute("data-send-state"));

        send.Click();

        Assert.Empty(Outbox());
        // Nothing is written and the outbox folder is never created.
        Assert.False(Directory.Exists(OutboxFolder));
    }
}
