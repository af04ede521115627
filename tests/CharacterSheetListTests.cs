/*
 * These tests drive CharacterSheetList through a small host component, CharactersTab, that wires
 * each of the list's callbacks back into this test class. List changes are applied to the
 * in-memory Storyboard and then saved, commits save at once, picker requests are recorded and
 * passed to a MediaPickFlow, and reveals and base-prompt visits are collected. Each test seeds
 * characters and files, renders the tab, and finds elements by id prefixes built from sheet and
 * variant ids. It then checks the storyboard read back through IStoryboardQueries, the markup, the
 * recorded copyText and focusElement calls, and the outbox entries parsed as JSON. A picker button
 * must be clicked, which runs OpenPicker, before Pick can hand the flow a file.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Characters;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Characters tab's jobs, through the character list as the workspace draws it: its list
/// changes applied to the open storyboard and saved, its picker asks answered by the workspace's
/// pick flow, over the host's stand-ins.
/// </summary>
public sealed class CharacterSheetListTests : WorkspaceHarness
{
    /// <summary>
    /// Shared look text; prompt assertions quote it word for word ("The character: Red coat, short
    /// dark hair."), and the earlier-prompt test builds its expected Look from it, so a change here
    /// must be matched in those strings.
    /// </summary>
    private const string AnnaLook = "Red coat, short dark hair";

    /// <summary>The workspace's open cards, which the list's current character is bound to.</summary>
    private readonly CurrentCardTracker _cards = new();

    /// <summary>The images the list asked the workspace's picker for, in order.</summary>
    private readonly List<ImageTarget> _pickerAsked = [];

    /// <summary>
    /// Created on the first OpenPicker and kept for the rest of the test, so a later change-image
    /// click reuses the same flow; Pick dereferences it with !, so Pick only works after a picker
    /// button was clicked.
    /// </summary>
    private MediaPickFlow? _pick;

    /// <summary>
    /// Incremented by the list's OnGoToBasePrompt callback; the missing-style test expects 2, one
    /// for each of the two buttons it clicks.
    /// </summary>
    private int _basePromptVisits;

    public CharacterSheetListTests()
    {
        // Answers every copyText module call with true so the copy buttons complete; Copied later
        // reads the copied text from the recorded invocation, not from this result.
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>
    /// The Characters tab as the workspace markup draws it: the list over the open storyboard and
    /// its media, typing left to the save loop's delay, a commit or list change saved at once.
    /// </summary>
    private sealed class CharactersTab : ComponentBase
    {
        /// <summary>
        /// The test class itself, so every render reads the current Storyboard, Media and _cards
        /// instead of values captured when the component was created.
        /// </summary>
        [Parameter, EditorRequired] public CharacterSheetListTests Workspace { get; set; } = null!;

        /// <summary>
        /// The parameters are read again on each render, which is why tests call cut.Render() after
        /// changing the storyboard or a pick outside the component's own events; sequence numbers 0
        /// to 10 stay fixed per parameter as Blazor's diffing expects.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The local is captured by the callback lambdas below, so each callback reaches the
            // test class directly.
            var workspace = Workspace;
            builder.OpenComponent<CharacterSheetList>(0);
            builder.AddComponentParameter(1, nameof(CharacterSheetList.Storyboard), workspace.Storyboard);
            builder.AddComponentParameter(2, nameof(CharacterSheetList.MediaByID), workspace.Media);
            // CurrentID comes from _cards and CurrentIDChanged writes back to it, a two-way
            // binding; tests that set _cards.CurrentCharacterID before RenderTab therefore open
            // that character's card, and tests can assert the list's choice by reading _cards.
            builder.AddComponentParameter(3, nameof(CharacterSheetList.CurrentID), workspace._cards.CurrentCharacterID);
            builder.AddComponentParameter(4, nameof(CharacterSheetList.CurrentIDChanged),
                EventCallback.Factory.Create<Guid?>(this, id => workspace._cards.CurrentCharacterID = id));
            // Typing only starts the save loop's delay, which no test waits out.
            builder.AddComponentParameter(5, nameof(CharacterSheetList.OnChanged), EventCallback.Factory.Create(this, () => { }));
            // A commit saves straight away, so a blurred field is already in Stored(), while an
            // Input alone only reaches the no-op OnChanged above; the rename test relies on this
            // by checking the old name between the two.
            builder.AddComponentParameter(6, nameof(CharacterSheetList.OnCommitNow), EventCallback.Factory.Create(this, workspace.Save));
            // The list hands its edit as an Action<Storyboard> rather than a new storyboard.
            builder.AddComponentParameter(7, nameof(CharacterSheetList.OnListChange),
                EventCallback.Factory.Create<Action<Storyboard>>(this, async change =>
                {
                    // The edit is applied to the harness storyboard before saving; saving first
                    // would store the list as it was before the change.
                    change(workspace.Storyboard);
                    await workspace.Save();
                }));
            // Picker requests only open the flow here; the file itself is chosen later by Pick, as
            // the picker dialog would.
            builder.AddComponentParameter(8, nameof(CharacterSheetList.OnPickImage),
                EventCallback.Factory.Create<ImageTarget>(this, workspace.OpenPicker));
            // Each revealed path is appended to Revealed, in click order, for the reveal
            // assertion.
            builder.AddComponentParameter(9, nameof(CharacterSheetList.OnReveal),
                EventCallback.Factory.Create<string>(this, path => workspace.Revealed.Add(path)));
            // Only counted; no navigation is rendered in this host.
            builder.AddComponentParameter(10, nameof(CharacterSheetList.OnGoToBasePrompt),
                EventCallback.Factory.Create(this, () => workspace._basePromptVisits++));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders the host with this test instance as its Workspace parameter.
    /// </summary>
    private IRenderedComponent<CharactersTab> RenderTab() =>
        RenderInWorkspace<CharactersTab>(p => p.Add(x => x.Workspace, this));

    /// <summary>The workspace's picker opening for the target, as its OpenPicker does.</summary>
    private void OpenPicker(ImageTarget target)
    {
        // Every request is kept in order; tests that open the picker once assert it with Single().
        _pickerAsked.Add(target);
        // ActivatorUtilities takes _cards as the supplied argument and resolves MediaPickFlow's
        // other constructor arguments from Services; ??= keeps the first flow so a change-image
        // click opens the same one again.
        _pick ??= ActivatorUtilities.CreateInstance<MediaPickFlow>(Services, _cards);
        _pick.Open(target, "opener");
    }

    /// <summary>Picks the file in the open picker, as the picker dialog hands it to the workspace.</summary>
    private async Task Pick(IRenderedComponent<CharactersTab> cut, MediaItem picture)
    {
        // The flow writes through a save loop over the storyboard as the workspace holds it now.
        using var loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(),
            Service<IStoryboardQueries>(), Service<IErrorLogger>(), time: Time);
        // The flow is attached to the storyboard as it stands now, with a fresh save loop that the
        // using statement disposes when Pick returns, so each pick gets its own loop.
        _pick!.Attach(Storyboard, loop);
        // The file name is the text after the last '/': for "refs/anna-still.png" LastIndexOf
        // gives 4, the slice starts at 5, giving "anna-still.png"; a path with no '/' gives -1 + 1
        // = 0, the whole path.
        var name = picture.RelativePath[(picture.RelativePath.LastIndexOf('/') + 1)..];
        // Runs the pick on the renderer's dispatcher, handing the flow one image entry built from
        // the item's relative path and name.
        await cut.InvokeAsync(() => _pick.ImagePicked([new FileEntry(picture.RelativePath, name, FileKind.Image)]));
        // The flow's write happens outside the component's events, so the markup is only refreshed
        // by this explicit render.
        cut.Render();
    }

    /// <summary>
    /// Shorthand with an empty look; the saved sheet is returned so tests can build element ids
    /// from its _id.
    /// </summary>
    private Task<CharacterSheet> AddCharacter(string name, string look = "") =>
        AddCharacter(new CharacterSheet { Name = name, Look = look });

    /// <summary>Adds the character and saves; the sheet returned is the one added, for its ids.</summary>
    private async Task<CharacterSheet> AddCharacter(CharacterSheet sheet)
    {
        // Added to the in-memory storyboard and saved before rendering, so the store and the
        // rendered list both start with the sheet.
        Storyboard.CharacterSheets.Add(sheet);
        await Save();
        return sheet;
    }

    /// <summary>A character whose sheet image is linked, so others can start from it.</summary>
    private async Task<(CharacterSheet Sheet, MediaItem Picture)> AddCharacterWithSheet(string name, string file,
        params CharacterVariant[] outfits)
    {
        // The file is added first so its _id can be set as the sheet image; Variants copies the
        // params array into a new list, so tests can still hold each outfit to build its element
        // ids.
        var picture = await AddFile(file);
        var sheet = await AddCharacter(new CharacterSheet
        {
            Name = name,
            Look = AnnaLook,
            ReferenceMediaItemID = picture._id,
            Variants = [.. outfits],
        });
        return (sheet, picture);
    }

    /// <summary>
    /// Reads back what Save stored, not the in-memory Storyboard, so assertions on it prove a save
    /// happened; the ! takes the storyboard as present.
    /// </summary>
    private async Task<Storyboard> Stored() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    /// <summary>
    /// Single throws when the id is absent, e.g. after the character was removed, or appears twice.
    /// </summary>
    private async Task<CharacterSheet> StoredSheet(Guid id) => (await Stored()).CharacterSheets.Single(sheet => sheet._id == id);

    /// <summary>
    /// Element id prefix: "ch-", the id as 32 hex digits without hyphens (format N), then "-";
    /// tests append a suffix such as "name" and a leading '#' to find the field.
    /// </summary>
    private static string Prefix(CharacterSheet sheet) => $"ch-{sheet._id:N}-";

    /// <summary>
    /// The same id scheme for outfits, with "var-" in front.
    /// </summary>
    private static string Prefix(CharacterVariant variant) => $"var-{variant._id:N}-";

    /// <summary>
    /// The text of the most recent copyText call, its first argument.
    /// </summary>
    private string Copied() => (string)Module.Invocations["copyText"].Last().Arguments[0]!;

    /// <summary>
    /// Parses each outbox entry as JSON; tests that call Single() expect exactly one send since the
    /// test began.
    /// </summary>
    private JsonElement[] Sent() => [.. Outbox().Select(send => JsonDocument.Parse(send).RootElement)];

    /// <summary>
    /// Reference labels in send order; tests compare them as ordered arrays, so order matters.
    /// </summary>
    private static string[] Labels(JsonElement send) =>
        [.. send.GetProperty("References").EnumerateArray().Select(reference => reference.GetProperty("Label").GetString()!)];

    /// <summary>
    /// The first argument of every focusElement call, element ids without '#', which tests match
    /// against a prefix plus suffix.
    /// </summary>
    private string[] Focused() => [.. Module.Invocations["focusElement"].Select(call => (string)call.Arguments[0]!)];

    [Fact]
    public async Task AddsACharacterAndOpensItsCard()
    {
        // An empty storyboard shows the empty message before anything is added.
        var cut = RenderTab();
        Assert.Contains("No characters yet", cut.Markup);

        // The padded name "  Anna " is stored as "Anna", so the add trims it.
        cut.Find("#character-new-name").Input("  Anna ");
        await cut.Find("form.vp-sheet-add").SubmitAsync(new EventArgs());

        var anna = (await Stored()).CharacterSheets.Single();
        Assert.Equal("Anna", anna.Name);
        // The added character becomes current through CurrentIDChanged, and its tab is marked
        // selected.
        Assert.Equal(anna._id, _cards.CurrentCharacterID);
        Assert.Equal("true", cut.Find($"#vp-character-tab-{anna._id:N}").GetAttribute("aria-selected"));
        Assert.Equal("Anna", cut.Find($"#{Prefix(anna)}name").GetAttribute("value"));
        // Focus moves to the description field; WaitForAssertion retries until the focusElement
        // call has been recorded.
        cut.WaitForAssertion(() => Assert.Contains($"{Prefix(anna)}description", Focused()));
    }

    [Fact]
    public async Task SwitchesBetweenCharacters()
    {
        var anna = await AddCharacter("Anna");
        var bea = await AddCharacter("Bea");
        var cut = RenderTab();
        // With no current id set, the first character's card is the one shown.
        Assert.Equal("Anna", cut.Find($"#{Prefix(anna)}name").GetAttribute("value"));

        await cut.Find($"#vp-character-tab-{bea._id:N}").ClickAsync(new MouseEventArgs());

        Assert.Equal(bea._id, _cards.CurrentCharacterID);
        Assert.Equal("Bea", cut.Find($"#{Prefix(bea)}name").GetAttribute("value"));
        // Only the current character's fields are drawn, so Anna's name field disappears after the
        // switch.
        Assert.Empty(cut.FindAll($"#{Prefix(anna)}name"));
    }

    [Fact]
    public async Task RenamesACharacterAndWritesItsStoryNotesWhenTheFieldIsLeft()
    {
        var anna = await AddCharacter("Anna");
        var cut = RenderTab();

        cut.Find($"#{Prefix(anna)}name").Input("Annabel");
        // Typing alone is not saved, because OnChanged does nothing here; the blur commits it.
        Assert.Equal("Anna", (await StoredSheet(anna._id)).Name);
        await cut.Find($"#{Prefix(anna)}name").BlurAsync(new FocusEventArgs());
        cut.Find($"#{Prefix(anna)}description").Input("The courier who finds the letter.");
        await cut.Find($"#{Prefix(anna)}description").BlurAsync(new FocusEventArgs());

        var stored = await StoredSheet(anna._id);
        Assert.Equal("Annabel", stored.Name);
        Assert.Equal("The courier who finds the letter.", stored.Description);
        // The tab label follows the saved name.
        Assert.Equal("Annabel", cut.Find($"#vp-character-tab-{anna._id:N}").TextContent.Trim());
        // The story notes are kept but never enter the image prompt.
        Assert.DoesNotContain("courier", cut.Find($"#{Prefix(anna)}prompt").TextContent);
    }

    [Fact]
    public async Task WritesTheLookIntoTheThreePanelPrompt()
    {
        var anna = await AddCharacter("Anna");
        var cut = RenderTab();

        cut.Find($"#{Prefix(anna)}look").Input(AnnaLook);
        await cut.Find($"#{Prefix(anna)}look").BlurAsync(new FocusEventArgs());

        Assert.Equal(AnnaLook, (await StoredSheet(anna._id)).Look);
        // The look is written into the prompt as a sentence ending with a full stop.
        Assert.Contains("The character: Red coat, short dark hair.", cut.Find($"#{Prefix(anna)}prompt").TextContent);
    }

    [Fact]
    public async Task CopiesAndSendsTheThreePanelPromptWithTheStarterAndTheStyleReference()
    {
        var style = await AddFile("refs/house-style.png");
        var starter = await AddFile("refs/anna-still.png");
        // Set on the in-memory storyboard before AddCharacter, whose save stores them along with
        // the sheet.
        Storyboard.BasePrompt.Style = "Flat ink drawing, muted colours.";
        Storyboard.BasePrompt.StyleReferenceMediaItemID = style._id;
        var anna = await AddCharacter(new CharacterSheet { Name = "Anna", Look = AnnaLook, StarterMediaItemID = starter._id });
        var cut = RenderTab();

        var prompt = cut.Find($"#{Prefix(anna)}prompt").TextContent;
        // The style comes first, followed by a blank line and then the sheet prompt.
        Assert.StartsWith("Flat ink drawing, muted colours.\n\nA character sheet:", prompt);
        Assert.Contains("The attached starter image (anna-still.png) shows the character", prompt);
        Assert.Contains("Match the drawing style of the attached style reference (house-style.png).", prompt);
        Assert.Equal("Paste into your image generator with the images below attached.",
            cut.Find($"#{Prefix(anna)}prompt-area .vp-shot-prompt-hint").TextContent);

        await cut.Find($"#{Prefix(anna)}prompt-area .vp-copy-button").ClickAsync(new MouseEventArgs());
        // The copy button copies exactly the prompt text shown.
        Assert.Equal(prompt, Copied());

        // Awaited to the end of the send, which writes the outbox file on the way.
        await cut.Find($"#{Prefix(anna)}prompt-send").ClickAsync(new MouseEventArgs());
        var send = Sent().Single();
        Assert.Equal(prompt, send.GetProperty("Prompt").GetString());
        // Starter image before style reference, in that order.
        Assert.Equal(["starter image", "style reference"], Labels(send));
        Assert.Equal(anna._id, send.GetProperty("Target").GetProperty("SubjectID").GetGuid());
        // The expected save path carries the name in lower case and take 1.
        Assert.Equal("generated/character-anna-sheet-take-1.png", send.GetProperty("SaveAs").GetString());
    }

    [Fact]
    public async Task WithoutAStyleTheThreePanelPromptIsSentWithoutTheStyleReference()
    {
        // A style reference is linked but the Style text stays empty.
        Storyboard.BasePrompt.StyleReferenceMediaItemID = (await AddFile("refs/house-style.png"))._id;
        var anna = await AddCharacter("Anna", AnnaLook);
        var cut = RenderTab();

        Assert.DoesNotContain("style reference", cut.Find($"#{Prefix(anna)}prompt").TextContent);
        await cut.Find($"#{Prefix(anna)}prompt-send").ClickAsync(new MouseEventArgs());
        // With no style text, the reference is neither named in the prompt nor attached.
        Assert.Empty(Labels(Sent().Single()));
    }

    [Fact]
    public async Task BasesTheSheetOnAnotherCharactersSheetAndGoesBackToTheLook()
    {
        var (anna, annaSheet) = await AddCharacterWithSheet("Anna", "generated/anna-sheet.png");
        var bea = await AddCharacter("Bea", "Green scarf, grey hair in a bun");
        // Set before rendering so Bea's card is the one open.
        _cards.CurrentCharacterID = bea._id;
        var cut = RenderTab();

        await cut.Find($"#{Prefix(bea)}source-redraw").ClickAsync(new MouseEventArgs());
        // The first tile in the redraw dialog is captioned with Anna's name, the character whose
        // sheet is linked.
        Assert.Equal("Anna", cut.Find($"#{SheetRedrawDialog.TileID(0)}-caption").TextContent);
        await cut.Find($"#{SheetRedrawDialog.TileID(0)}").ClickAsync(new MouseEventArgs());
        await cut.Find($"#{SheetRedrawDialog.UseID}").ClickAsync(new MouseEventArgs());

        Assert.Equal(anna._id, (await StoredSheet(bea._id)).SheetSourceCharacterSheetID);
        // Choosing Use closes the dialog and saves Anna as Bea's sheet source.
        Assert.Empty(cut.FindAll($"#{SheetRedrawDialog.UseID}"));
        Assert.Equal("Based on Anna's sheet", cut.Find($"#{Prefix(bea)}source-redraw").TextContent);
        var prompt = cut.Find($"#{Prefix(bea)}prompt").TextContent;
        Assert.StartsWith("Redraw the attached character sheet (anna-sheet.png) as the sheet of a different character.", prompt);
        Assert.Contains("The new character: Green scarf, grey hair in a bun.", prompt);

        await cut.Find($"#{Prefix(bea)}prompt-send").ClickAsync(new MouseEventArgs());
        var send = Sent().Single();
        Assert.Equal(prompt, send.GetProperty("Prompt").GetString());
        // The send attaches only Anna's sheet image, labelled "sheet to redraw".
        Assert.Equal(["sheet to redraw"], Labels(send));
        Assert.Equal(annaSheet._id, send.GetProperty("References")[0].GetProperty("MediaItemID").GetGuid());
        // Basing Bea on Anna leaves Anna's own source unset.
        Assert.Null((await StoredSheet(anna._id)).SheetSourceCharacterSheetID);

        // Going back to the look clears the source, and the prompt returns to the look-based
        // wording.
        await cut.Find($"#{Prefix(bea)}source-look").ClickAsync(new MouseEventArgs());

        Assert.Null((await StoredSheet(bea._id)).SheetSourceCharacterSheetID);
        Assert.StartsWith("A character sheet:", cut.Find($"#{Prefix(bea)}prompt").TextContent);
    }

    [Fact]
    public async Task PicksChangesRevealsAndClearsTheStarterImage()
    {
        var anna = await AddCharacter("Anna", AnnaLook);
        var still = await AddFile("refs/anna-still.png");
        var other = await AddFile("refs/anna-older.png");
        var cut = RenderTab();

        await cut.Find($"#{Prefix(anna)}starter-pick").ClickAsync(new MouseEventArgs());
        // The starter button asks for a starter target carrying Anna's id.
        Assert.Equal(new ImageTarget(DragDropKind.SetCharacterStarter, anna._id), _pickerAsked.Single());
        await Pick(cut, still);
        Assert.Equal(still._id, (await StoredSheet(anna._id)).StarterMediaItemID);
        Assert.Contains("Starter · anna-still.png", cut.Find($"#{Prefix(anna)}starter").TextContent);

        await cut.Find($"#{Prefix(anna)}starter-change").ClickAsync(new MouseEventArgs());
        await Pick(cut, other);
        Assert.Equal(other._id, (await StoredSheet(anna._id)).StarterMediaItemID);

        await cut.Find($"#{Prefix(anna)}starter-reveal").ClickAsync(new MouseEventArgs());
        // Reveal passes the current starter's relative path, the second file picked.
        Assert.Equal([other.RelativePath], Revealed);

        // The clear button is matched by an aria-label ending in "clear the image".
        await cut.Find($"#{Prefix(anna)}starter button[aria-label$='clear the image']").ClickAsync(new MouseEventArgs());
        Assert.Null((await StoredSheet(anna._id)).StarterMediaItemID);
        Assert.NotNull(cut.Find($"#{Prefix(anna)}starter-pick"));
        // After clearing, the pick button returns and receives focus.
        cut.WaitForAssertion(() => Assert.Contains($"{Prefix(anna)}starter-pick", Focused()));
    }

    [Fact]
    public async Task PicksChangesAndClearsTheSheetImage()
    {
        var anna = await AddCharacter("Anna", AnnaLook);
        var first = await AddFile("generated/anna-sheet-1.png");
        var second = await AddFile("generated/anna-sheet-2.png");
        var cut = RenderTab();

        await cut.Find($"#{Prefix(anna)}pick").ClickAsync(new MouseEventArgs());
        // The sheet image uses its own target kind, distinct from the starter.
        Assert.Equal(new ImageTarget(DragDropKind.SetCharacterImage, anna._id), _pickerAsked.Single());
        await Pick(cut, first);
        Assert.Equal(first._id, (await StoredSheet(anna._id)).ReferenceMediaItemID);

        await cut.Find($"#{Prefix(anna)}change").ClickAsync(new MouseEventArgs());
        await Pick(cut, second);
        Assert.Equal(second._id, (await StoredSheet(anna._id)).ReferenceMediaItemID);

        await cut.Find($"#{Prefix(anna)}clear").ClickAsync(new MouseEventArgs());
        Assert.Null((await StoredSheet(anna._id)).ReferenceMediaItemID);
        // Clearing brings back the pick button in place of change and clear.
        Assert.NotNull(cut.Find($"#{Prefix(anna)}pick"));
    }

    [Fact]
    public async Task AddsAnOutfitAndOpensItsSheet()
    {
        var anna = await AddCharacter("Anna", AnnaLook);
        var cut = RenderTab();

        // The padded outfit name is trimmed when stored.
        cut.Find($"#{Prefix(anna)}new-outfit").Input(" Hi-vis ");
        await cut.Find("form.vp-variant-add").SubmitAsync(new EventArgs());

        var outfit = (await StoredSheet(anna._id)).Variants.Single();
        Assert.Equal("Hi-vis", outfit.Outfit);
        // The new outfit's chip is pressed, meaning its sheet is the one open, and it is labelled
        // with name and outfit.
        Assert.Equal("true", cut.Find($"#{Prefix(outfit)}chip").GetAttribute("aria-pressed"));
        Assert.Equal("Anna, Hi-vis", cut.Find($"#{Prefix(outfit)}chip").TextContent);
        Assert.Equal("Hi-vis", cut.Find($"#{Prefix(outfit)}outfit").GetAttribute("value"));
        // The add field is emptied and focused again, ready for another outfit.
        Assert.Equal("", cut.Find($"#{Prefix(anna)}new-outfit").GetAttribute("value"));
        cut.WaitForAssertion(() => Assert.Contains($"{Prefix(anna)}new-outfit", Focused()));
    }

    [Fact]
    public async Task EditsAnOutfitWithItsImageAndCopiesItsPrompt()
    {
        var outfit = new CharacterVariant { Outfit = "Hi-vis" };
        var (anna, sheet) = await AddCharacterWithSheet("Anna", "generated/anna-sheet.png", outfit);
        var picture = await AddFile("generated/anna-hi-vis.png");
        var cut = RenderTab();
        // The outfit's sheet is opened before its fields are used.
        await cut.Find($"#{Prefix(outfit)}chip").ClickAsync(new MouseEventArgs());

        cut.Find($"#{Prefix(outfit)}outfit").Input("Hi-vis jacket and hard hat");
        await cut.Find($"#{Prefix(outfit)}outfit").BlurAsync(new FocusEventArgs());
        Assert.Equal("Hi-vis jacket and hard hat", (await StoredSheet(anna._id)).Variants.Single().Outfit);

        var prompt = cut.Find($"#{Prefix(outfit)}prompt").TextContent;
        Assert.StartsWith("A character sheet of the character in the attached main sheet (anna-sheet.png), in another outfit.", prompt);
        Assert.Contains("The outfit: Hi-vis jacket and hard hat.", prompt);
        await cut.Find($"#{Prefix(outfit)}prompt-area .vp-copy-button").ClickAsync(new MouseEventArgs());
        Assert.Equal(prompt, Copied());
        await cut.Find($"#{Prefix(outfit)}prompt-send").ClickAsync(new MouseEventArgs());
        Assert.Equal(["main sheet"], Labels(Sent().Single()));
        // The outfit prompt attaches the character's main sheet image, not an outfit picture.
        Assert.Equal(sheet._id, Sent().Single().GetProperty("References")[0].GetProperty("MediaItemID").GetGuid());

        await cut.Find($"#{Prefix(outfit)}pick").ClickAsync(new MouseEventArgs());
        // The outfit picker asks with the outfit's id, not the character's.
        Assert.Equal(new ImageTarget(DragDropKind.SetVariantImage, outfit._id), _pickerAsked.Single());
        await Pick(cut, picture);
        Assert.Equal(picture._id, (await StoredSheet(anna._id)).Variants.Single().MediaItemID);

        await cut.Find($"#{Prefix(outfit)}clear").ClickAsync(new MouseEventArgs());
        Assert.Null((await StoredSheet(anna._id)).Variants.Single().MediaItemID);
    }

    [Fact]
    public async Task RemovesAnOutfitOnceConfirmed()
    {
        var outfit = new CharacterVariant { Outfit = "Hi-vis" };
        var anna = await AddCharacter(new CharacterSheet { Name = "Anna", Look = AnnaLook, Variants = [outfit] });
        var cut = RenderTab();
        await cut.Find($"#{Prefix(outfit)}chip").ClickAsync(new MouseEventArgs());

        await cut.Find($"#{Prefix(outfit)}remove").ClickAsync(new MouseEventArgs());
        // The confirm dialog names character and outfit together.
        Assert.Equal("Remove Anna, Hi-vis?", cut.Find(".vp-modal-title").TextContent);
        await cut.Find(".vp-modal-card .vp-btn-danger").ClickAsync(new MouseEventArgs());

        Assert.Empty((await StoredSheet(anna._id)).Variants);
        Assert.Empty(cut.FindAll($"#{Prefix(outfit)}chip"));
        // With the outfit gone, the main sheet is the one selected.
        Assert.Equal("true", cut.Find($"#{Prefix(anna)}sheet-main").GetAttribute("aria-pressed"));
    }

    [Fact]
    public async Task SetsTheAccentColourAndWhereItGoes()
    {
        var anna = await AddCharacter("Anna", AnnaLook);
        var cut = RenderTab();
        // The accent fields sit under the more toggle, which must be opened first.
        await cut.Find($"#{Prefix(anna)}more-toggle").ClickAsync(new MouseEventArgs());

        cut.Find($"#{Prefix(anna)}accent-colour").Input("#E4572E");
        await cut.Find($"#{Prefix(anna)}accent-colour").BlurAsync(new FocusEventArgs());
        // "#E4572E" is stored lower-cased as "#e4572e".
        Assert.Equal("#e4572e", (await StoredSheet(anna._id)).Accent!.Colour);
        Assert.Contains("The character's accent colour, #e4572e, is a soft shape behind the figure.",
            cut.Find($"#{Prefix(anna)}prompt").TextContent);

        // Choosing clothing placement with no item named removes the accent sentence from the
        // prompt, as the hint says.
        await cut.Find($"#{Prefix(anna)}accent-clothing").ChangeAsync(new ChangeEventArgs { Value = true });
        Assert.Equal(AccentPlacement.Clothing, (await StoredSheet(anna._id)).Accent!.Placement);
        Assert.Equal("Name the clothing item, or nothing is sent.", cut.Find($"#{Prefix(anna)}accent-hint").TextContent);
        Assert.DoesNotContain("accent colour", cut.Find($"#{Prefix(anna)}prompt").TextContent);

        cut.Find($"#{Prefix(anna)}accent-item").Input("her scarf");
        await cut.Find($"#{Prefix(anna)}accent-item").BlurAsync(new FocusEventArgs());
        Assert.Equal("her scarf", (await StoredSheet(anna._id)).Accent!.Clothing);
        // Once an item is named, the accent sentence returns, tied to that item.
        Assert.Contains("The character's accent colour, #e4572e, is on one piece of clothing only: her scarf.",
            cut.Find($"#{Prefix(anna)}prompt").TextContent);
    }

    [Fact]
    public async Task AddsAnEarlierPromptToTheLookOrClearsIt()
    {
        var anna = await AddCharacter(new CharacterSheet
        {
            Name = "Anna",
            Look = AnnaLook,
            PanelPrompt = "Anna in a long red coat, three views.",
        });
        var cut = RenderTab();

        await cut.Find($"#{Prefix(anna)}earlier-toggle").ClickAsync(new MouseEventArgs());
        // The earlier prompt is shown only after its toggle is opened.
        await cut.Find($"#{Prefix(anna)}earlier-body .vp-copy-button").ClickAsync(new MouseEventArgs());
        Assert.Equal("Anna in a long red coat, three views.", Copied());
        await cut.Find($"#{Prefix(anna)}earlier-add-to-look").ClickAsync(new MouseEventArgs());
        // The earlier prompt is appended to the look after a blank line.
        Assert.Equal(AnnaLook + "\n\nAnna in a long red coat, three views.", (await StoredSheet(anna._id)).Look);

        await cut.Find($"#{Prefix(anna)}earlier-clear").ClickAsync(new MouseEventArgs());

        // Clearing stores an empty string, and the earlier-prompt section is no longer drawn.
        Assert.Equal("", (await StoredSheet(anna._id)).PanelPrompt);
        Assert.Empty(cut.FindAll($"#{Prefix(anna)}earlier-toggle"));
    }

    [Fact]
    public async Task RemovesACharacterOnceConfirmedAndOpensTheOneBeforeIt()
    {
        var anna = await AddCharacter("Anna");
        var bea = await AddCharacter("Bea");
        // Bea, the second of two, is opened so the removal must fall back to the one before her.
        _cards.CurrentCharacterID = bea._id;
        var cut = RenderTab();

        await cut.Find($"#{Prefix(bea)}remove").ClickAsync(new MouseEventArgs());
        Assert.Equal("Remove Bea?", cut.Find(".vp-modal-title").TextContent);
        await cut.Find(".vp-modal-card .vp-btn-danger").ClickAsync(new MouseEventArgs());

        Assert.Equal([anna._id], (await Stored()).CharacterSheets.Select(sheet => sheet._id));
        // The character before the removed one becomes current.
        Assert.Equal(anna._id, _cards.CurrentCharacterID);
        Assert.Empty(cut.FindAll($"#vp-character-tab-{bea._id:N}"));
        Assert.Equal("Anna", cut.Find($"#{Prefix(anna)}name").GetAttribute("value"));
    }

    [Fact]
    public async Task GoesToTheBasePromptFromAMissingStyle()
    {
        var anna = await AddCharacter("Anna", AnnaLook);
        var cut = RenderTab();

        // With no style set, the missing-style button is shown.
        await cut.Find($"#{Prefix(anna)}style-missing-go").ClickAsync(new MouseEventArgs());
        Storyboard.BasePrompt.Style = "Flat ink drawing.";
        await Save();
        // Style set and saved outside the component, so the render shows the other button.
        cut.Render();
        await cut.Find($"#{Prefix(anna)}go-base-prompt").ClickAsync(new MouseEventArgs());

        // One visit from each button.
        Assert.Equal(2, _basePromptVisits);
    }
}
