/*
 * Drives the PropList component as the workspace hosts it, through the PropsTab wrapper below,
 * over a storyboard saved to the store and then opened. OpenPropsTab saves the storyboard, builds
 * a StoryboardSaveLoop and a MediaPickFlow over it, and renders the tab. The tab's callbacks feed
 * the save loop, the pick flow and the lists this class keeps of refusals, picker openings and
 * base-prompt jumps. Tests seed props, states, shots and the current card before opening. They
 * then type, blur, press and pick, and check three things: what the store read back holds, what
 * the markup shows, and what the script module was asked to copy, focus or send. Saved re-reads
 * the store, so assertions test persisted data rather than the in-memory storyboard.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick.Components.Props;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Props tab's jobs, through the prop list as the workspace draws it: over a storyboard open
/// in a save loop, its list changes saved through that loop, its image picks assigned by the
/// workspace's pick flow, its refusals shown on the callout, inside the workspace's handle.
/// Events are awaited (<c>ClickAsync</c> and the like): the save loop's typing delay leaves work
/// queued on the renderer, behind which an event not awaited can land after the test has looked.
/// </summary>
public sealed class PropListTests : WorkspaceHarness
{
    /// <summary>
    /// The tracker holds the current prop and state ids. Tests set it before opening to start on a
    /// given card, and read it afterwards to see which card the list moved to.
    /// </summary>
    private readonly CurrentCardTracker _cards = new();

    /// <summary>What reached the workspace's callout through OnRefusal, in order; null clears it.</summary>
    private readonly List<string?> _refusals = [];

    /// <summary>The slots the workspace was asked to open its picker for, in order.</summary>
    private readonly List<ImageTarget> _pickerOpenedFor = [];

    /// <summary>How often the workspace was asked to go to the base prompt.</summary>
    private int _wentToBasePrompt;

    private StoryboardSaveLoop? _loop;
    private MediaPickFlow? _pick;

    public PropListTests()
    {
        // Every copyText call returns true, so the copy buttons take their success path; Copied
        // reads the argument back.
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>
    /// Saves the storyboard as it stands and opens it as the workspace loads one: a save loop and
    /// a pick flow over it, then the Props tab inside the handle's cascade.
    /// </summary>
    private async Task<IRenderedComponent<PropsTab>> OpenPropsTab()
    {
        // The storyboard is saved before the loop is built over it, so later reads through Saved
        // find a stored copy that the loop's saves replace.
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), null, Time);
        _pick = new MediaPickFlow(Service<IMediaItemQueries>(), Service<IMediaStyleStampCommands>(),
            Service<IMediaOverlayReconciler>(), Service<IFirstFrameImageWriter>(), Service<IErrorLogger>(), _cards);
        // Attaching gives the pick flow the storyboard and the loop, so a picked image is written
        // into the storyboard and saved through that same loop.
        _pick.Attach(Storyboard, _loop);
        return RenderInWorkspace<PropsTab>(p => p.Add(x => x.Workspace, this));
    }

    /// <summary>Picks the file in the picker the workspace opened, as its picker dialog hands it on.</summary>
    private async Task Pick(IRenderedComponent<PropsTab> cut, MediaItem file)
    {
        // InvokeAsync runs the pick on the renderer's dispatcher. The FileEntry is built from the
        // file's relative path, with its last segment as the name and the kind Image.
        await cut.InvokeAsync(() => _pick!.ImagePicked([new FileEntry(file.RelativePath, Path.GetFileName(file.RelativePath), FileKind.Image)]));
        // ImagePicked runs outside the tab's event callbacks, so nothing else would make the tab
        // draw again; Render shows the picked image.
        cut.Render();
    }

    /// <summary>
    /// The bang assumes the storyboard is stored, which OpenPropsTab guarantees by saving first.
    /// </summary>
    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    private async Task<Prop> SavedProp(Guid id) => (await Saved()).Props.Single(prop => prop._id == id);

    /// <summary>
    /// P and S give the element-id prefixes the list uses for a prop and a state, so selectors
    /// follow the same ids the list draws.
    /// </summary>
    private static string P(Prop prop) => PropIDs.Prefix(prop._id);

    private static string S(PropState state) => PropIDs.StatePrefix(state._id);

    private Prop AddProp(string name, params string[] states)
    {
        // States are built in the order the names are given, so States[0] is the first name
        // passed.
        var prop = new Prop { Name = name, States = [.. states.Select(state => new PropState { Name = state })] };
        Storyboard.Props.Add(prop);
        return prop;
    }

    /// <summary>A shot holding these props, each in its main look or in one of its states.</summary>
    private void AddShot(params KeyframeProp[] props) =>
        Storyboard.Keyframes.Add(new Keyframe { Sequence = Storyboard.Keyframes.Count + 1, Props = [.. props] });

    /// <summary>
    /// Only the input event is raised, so fields that save on losing focus are not committed by
    /// Type alone.
    /// </summary>
    private static Task Type(IRenderedComponent<PropsTab> cut, string selector, string text) =>
        cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text });

    /// <summary>Types into a field and leaves it, as a writer tabbing on.</summary>
    private static async Task TypeAndLeave(IRenderedComponent<PropsTab> cut, string selector, string text)
    {
        await Type(cut, selector, text);
        // Blurring after typing is what makes the list commit a field it saves on leaving.
        await cut.Find(selector).BlurAsync(new FocusEventArgs());
    }

    private static Task Press(IRenderedComponent<PropsTab> cut, string selector) =>
        cut.Find(selector).ClickAsync(new MouseEventArgs());

    /// <summary>
    /// Single throws unless exactly one copy was requested during the test.
    /// </summary>
    private string Copied() => (string)Module.Invocations["copyText"].Single().Arguments[0]!;

    /// <summary>
    /// Last gives the most recent focus request, which is where the list left the cursor.
    /// </summary>
    private string[] Focused() => [.. Module.Invocations["focusElement"].Select(call => (string)call.Arguments[0]!)];

    /// <summary>
    /// Each entry in Outbox is parsed as a JSON document, so a test can read the Prompt, Target,
    /// SaveAs and References of a send.
    /// </summary>
    private JsonElement[] Sends() => [.. Outbox().Select(send => JsonDocument.Parse(send).RootElement)];

    /// <summary>
    /// The Target is read back with TakeTarget's record options, so it compares by value with a
    /// TakeTarget built in the test.
    /// </summary>
    private static TakeTarget? TargetOf(JsonElement send) =>
        send.GetProperty("Target").Deserialize<TakeTarget>(JsonRecords<TakeTarget>.Options);

    [Fact]
    public async Task AddsANamedPropAndOpensItsPanelOnItsLook()
    {
        var cut = await OpenPropsTab();
        Assert.Contains("No props yet", cut.Markup);

        await Type(cut, "#prop-new-name", "Block house");
        await Press(cut, "#prop-add");

        var prop = (await Saved()).Props.Single();
        Assert.Equal("Block house", prop.Name);
        // Adding a prop makes it the current card in the tracker, so its panel opens.
        Assert.Equal(prop._id, _cards.CurrentPropID);
        Assert.Equal("Block house", cut.Find($"#vp-prop-tab-{prop._id:N}").TextContent.Trim());
        Assert.NotNull(cut.Find($"#{P(prop)}look"));
        Assert.Equal($"{P(prop)}look", Focused().Last());
        // A single null in the refusals shows that a successful add clears the callout rather than
        // leaving it untouched.
        Assert.Equal([null], _refusals);
    }

    [Fact]
    public async Task RefusesANewPropNamedLikeOneThereIs()
    {
        AddProp("Block house");
        var cut = await OpenPropsTab();

        // The name check trims and ignores case, so this matches the existing prop even with its
        // padding and capitals.
        await Type(cut, "#prop-new-name", "  block HOUSE ");
        await Press(cut, "#prop-add");

        // The message quotes the typed name trimmed but in its own case, while the field below
        // keeps the raw text for the writer to fix.
        Assert.Equal(["There is already a prop called block HOUSE."], _refusals);
        Assert.Single((await Saved()).Props);
        Assert.Equal("  block HOUSE ", cut.Find("#prop-new-name").GetAttribute("value"));
    }

    [Fact]
    public async Task DescribesThePropAndSavesEachFieldAsItLosesFocus()
    {
        var prop = AddProp("Crane");
        var cut = await OpenPropsTab();

        foreach (var (field, text) in new[]
                 {
                     ("name", "Toy crane"), ("description", "The crane Leo plays with"),
                     ("look", "Yellow tin crane with a red hook"), ("size", "the size of a shoebox"),
                     ("never", "no text on it"),
                 })
        {
            // Each field is typed and left in turn, so each one is saved on its own blur.
            await TypeAndLeave(cut, $"#{P(prop)}{field}", text);
        }

        var saved = await SavedProp(prop._id);
        Assert.Equal(
            ("Toy crane", "The crane Leo plays with", "Yellow tin crane with a red hook", "the size of a shoebox", "no text on it"),
            (saved.Name, saved.Description, saved.Look, saved.Size, saved.Never));
        // The rename shows on the prop's tab as well as in the store.
        Assert.Equal("Toy crane", cut.Find($"#vp-prop-tab-{prop._id:N}").TextContent.Trim());
    }

    [Fact]
    public async Task RefusesARenameToAnotherPropsNameAndKeepsTheTypedText()
    {
        AddProp("Crane");
        var truck = AddProp("Truck");
        _cards.CurrentPropID = truck._id;
        var cut = await OpenPropsTab();

        // The trailing space and lower case still match the other prop Crane, so the rename is
        // refused.
        await TypeAndLeave(cut, $"#{P(truck)}name", "crane ");

        Assert.Equal(["There is already a prop called crane."], _refusals);
        Assert.Equal("crane ", cut.Find($"#{P(truck)}name").GetAttribute("value"));
        // The store keeps the old name; only the field keeps the refused text.
        Assert.Equal("Truck", (await SavedProp(truck._id)).Name);

        await TypeAndLeave(cut, $"#{P(truck)}name", "Tow truck");

        // The successful rename appends a null after the refusal, clearing the callout.
        Assert.Equal(["There is already a prop called crane.", null], _refusals);
        Assert.Equal("Tow truck", (await SavedProp(truck._id)).Name);
    }

    [Fact]
    public async Task SetsTheColourRuleAtOnceAndMarksIt()
    {
        var prop = AddProp("Crane");
        var cut = await OpenPropsTab();
        Assert.Empty(cut.FindAll(".vp-prop-colour-mark"));

        // Toggling the check box saves at once, with no blur needed, unlike the text fields.
        await cut.Find($"#{P(prop)}colour-bw").ChangeAsync(new ChangeEventArgs { Value = true });

        Assert.Equal(PropColourRule.BlackAndWhite, (await SavedProp(prop._id)).ColourRule);
        Assert.Equal("Black and white", cut.Find(".vp-prop-colour-mark").GetAttribute("aria-label"));
        Assert.Contains("The object is in black and white.", cut.Find($"#{P(prop)}composed").TextContent);
    }

    [Fact]
    public async Task OverridesTheComposedPromptWithItsOwnAndSavesIt()
    {
        var prop = AddProp("Crane");
        prop.Look = "Yellow tin crane";
        prop.Size = "the size of a shoebox";
        Storyboard.BasePrompt.Style = "Flat pastel illustration.";
        var cut = await OpenPropsTab();
        // The composed prompt starts with the base prompt's style, then a blank line, then the
        // object and size lines built from the prop's fields.
        Assert.StartsWith("Flat pastel illustration.\n\nThe object: Yellow tin crane.\nSize: the size of a shoebox.\n",
            cut.Find($"#{P(prop)}composed").TextContent);

        await TypeAndLeave(cut, $"#{P(prop)}prompt", "A yellow tin crane, photographed on a table.");

        // The prop's own prompt replaces the lines built from its fields, but the base style still
        // leads it.
        Assert.Equal("Flat pastel illustration.\n\nA yellow tin crane, photographed on a table.",
            cut.Find($"#{P(prop)}composed").TextContent);
        Assert.Equal("A yellow tin crane, photographed on a table.", (await SavedProp(prop._id)).PropPrompt);
    }

    [Fact]
    public async Task CopiesAndSendsThePropPromptWithTheStyleReference()
    {
        var style = await AddFile("style/pastel.png");
        var prop = AddProp("Crane");
        prop.Look = "Yellow tin crane";
        Storyboard.BasePrompt.StyleReferenceMediaItemID = style._id;
        var cut = await OpenPropsTab();
        var composed = cut.Find($"#{P(prop)}composed").TextContent;
        // The style reference is named by its file name, so the writer knows which image to
        // attach.
        Assert.Contains("Match the drawing style of the attached style reference (pastel.png).", composed);

        await Press(cut, $"#{P(prop)}prompt-area .vp-copy-button");
        await Press(cut, $"#{P(prop)}composed-send");

        Assert.Equal(composed, Copied());
        // The send can arrive after the click returns, so the test waits for it.
        cut.WaitForAssertion(() => Assert.Single(Sends()));
        var send = Sends().Single();
        Assert.Equal(composed, send.GetProperty("Prompt").GetString());
        Assert.Equal(new TakeTarget(TakeTargetKind.Prop, prop._id), TargetOf(send));
        // The file name is built from prop-, the prop's name in lower case with hyphens, and the
        // take number, here 1 for the first take.
        Assert.Equal("generated/prop-crane-take-1.png", send.GetProperty("SaveAs").GetString());
        Assert.Equal([style.RelativePath],
            send.GetProperty("References").EnumerateArray().Select(image => image.GetProperty("RelativePath").GetString()));
    }

    [Fact]
    public async Task WithNoStyleOnTheBasePromptThePromptLeadsThere()
    {
        var prop = AddProp("Crane");
        var cut = await OpenPropsTab();
        // The composed prompt is described by the missing-style note, so assistive tools read the
        // note with the prompt.
        Assert.Equal($"{P(prop)}style-missing", cut.Find($"#{P(prop)}composed").GetAttribute("aria-describedby"));

        await Press(cut, $"#{P(prop)}style-missing-go");

        // The note's button calls OnGoToBasePrompt once, which this class counts.
        Assert.Equal(1, _wentToBasePrompt);
    }

    [Fact]
    public async Task AddsAStateAndOpensIt()
    {
        var prop = AddProp("Block house");
        var cut = await OpenPropsTab();

        await Type(cut, $"#{P(prop)}new-state", "Half built");
        await Press(cut, $"#{P(prop)}add-state");

        var state = (await SavedProp(prop._id)).States.Single();
        Assert.Equal("Half built", state.Name);
        // The new state becomes the current state, so its chip is pressed and its fields open.
        Assert.Equal(state._id, _cards.CurrentPropStateID);
        Assert.Equal("true", cut.Find($"#{S(state)}chip").GetAttribute("aria-pressed"));
        Assert.Equal("Half built", cut.Find($"#{S(state)}name").GetAttribute("value"));
        // The entry box is emptied and keeps focus, ready for another state.
        Assert.Equal("", cut.Find($"#{P(prop)}new-state").GetAttribute("value"));
        Assert.Equal($"{P(prop)}new-state", Focused().Last());
    }

    [Fact]
    public async Task RefusesASecondStateOfTheSameName()
    {
        var prop = AddProp("Block house", "Half built");
        var cut = await OpenPropsTab();

        // State names are compared without case within the prop, so this clashes with Half built.
        await Type(cut, $"#{P(prop)}new-state", "half BUILT");
        await Press(cut, $"#{P(prop)}add-state");

        // The message names the prop and quotes the typed text as given.
        Assert.Equal(["Block house already has a state called half BUILT."], _refusals);
        Assert.Single((await SavedProp(prop._id)).States);
        Assert.Equal("half BUILT", cut.Find($"#{P(prop)}new-state").GetAttribute("value"));
    }

    [Fact]
    public async Task RenamesAndDescribesAState()
    {
        var prop = AddProp("Block house", "Half built");
        var state = prop.States.Single();
        _cards.CurrentPropStateID = state._id;
        var cut = await OpenPropsTab();

        await TypeAndLeave(cut, $"#{S(state)}name", "Roofless");
        await TypeAndLeave(cut, $"#{S(state)}what-changes", "The roof is missing");

        var saved = (await SavedProp(prop._id)).States.Single();
        // The what-changes field is saved as the state's Prompt.
        Assert.Equal(("Roofless", "The roof is missing"), (saved.Name, saved.Prompt));
        Assert.Equal("Roofless", cut.Find($"#{S(state)}chip").TextContent.Trim());
        // The state prompt quotes the new name and uses the what-changes text as the only change
        // from the main look.
        Assert.Contains("Show the same object in its state \"Roofless\", changed only like this: The roof is missing.",
            cut.Find($"#{S(state)}prompt").TextContent);
    }

    [Fact]
    public async Task RefusesRenamingAStateToItsSiblingsName()
    {
        var prop = AddProp("Block house", "Half built", "Finished");
        var finished = prop.States[1];
        _cards.CurrentPropStateID = finished._id;
        var cut = await OpenPropsTab();

        // Renaming a state to a sibling's exact name is refused like adding one.
        await TypeAndLeave(cut, $"#{S(finished)}name", "Half built");

        Assert.Equal(["Block house already has a state called Half built."], _refusals);
        Assert.Equal("Half built", cut.Find($"#{S(finished)}name").GetAttribute("value"));
        // The store keeps Finished; only the field holds the refused text.
        Assert.Equal("Finished", (await SavedProp(prop._id)).States[1].Name);
    }

    [Fact]
    public async Task RemovesAStateAndItsShotsShowTheMainLook()
    {
        var prop = AddProp("Block house", "Half built", "Finished");
        var (halfBuilt, finished) = (prop.States[0], prop.States[1]);
        // One shot shows each state, so removing Half built touches one shot only.
        AddShot(new KeyframeProp(prop._id, halfBuilt._id));
        AddShot(new KeyframeProp(prop._id, finished._id));
        _cards.CurrentPropStateID = halfBuilt._id;
        var cut = await OpenPropsTab();

        await Press(cut, $"#{S(halfBuilt)}remove");
        Assert.Equal("Remove Half built?", cut.Find(".vp-modal-title").TextContent);
        // The confirm line reports 1 on data-shot-count, the shots that use the state being
        // removed.
        Assert.Equal("1", cut.Find($"#{P(prop)}remove-state-line").GetAttribute("data-shot-count"));
        await Press(cut, ".vp-modal-card .vp-btn-danger");

        var saved = await Saved();
        Assert.Equal([finished._id], saved.Props.Single().States.Select(state => state._id));
        // The shot that showed the removed state now holds the prop in its main look, with no
        // state; the other shot is unchanged.
        Assert.Equal([new KeyframeProp(prop._id), new KeyframeProp(prop._id, finished._id)],
            saved.Keyframes.Select(shot => shot.Props.Single()));
        Assert.Empty(cut.FindAll(".vp-modal-card"));
        // The removed state was current, so the tracker is cleared and the main look chip is
        // pressed.
        Assert.Null(_cards.CurrentPropStateID);
        Assert.Equal("true", cut.Find($"#{P(prop)}state-main").GetAttribute("aria-pressed"));
    }

    [Fact]
    public async Task CopiesAndSendsAStatePromptWithTheMainImageAttachedAndRevealsIt()
    {
        var main = await AddFile("props/block-house.png");
        var prop = AddProp("Block house", "Half built");
        var state = prop.States.Single();
        // Giving the prop a main image is what lets the state prompt attach it.
        prop.ReferenceMediaItemID = main._id;
        _cards.CurrentPropStateID = state._id;
        var cut = await OpenPropsTab();
        var prompt = cut.Find($"#{S(state)}prompt").TextContent;
        // The state prompt names the attached main image by its file name.
        Assert.Contains("The attached image of Block house (block-house.png) shows the object in its main look.", prompt);

        await Press(cut, $"#{S(state)}prompt-area .vp-copy-button");
        await Press(cut, $"#{S(state)}prompt-send");
        await Press(cut, $"#{S(state)}attach-reveal");

        Assert.Equal(prompt, Copied());
        cut.WaitForAssertion(() => Assert.Single(Sends()));
        var send = Sends().Single();
        Assert.Equal(prompt, send.GetProperty("Prompt").GetString());
        Assert.Equal(new TakeTarget(TakeTargetKind.PropState, state._id), TargetOf(send));
        // The take file name joins the prop's and the state's names in lower case with hyphens,
        // then take 1.
        Assert.Equal("generated/prop-block-house-half-built-take-1.png", send.GetProperty("SaveAs").GetString());
        // The one reference is the main image, labelled with the prop's name.
        Assert.Equal([(main.RelativePath, "Block house")],
            send.GetProperty("References").EnumerateArray()
                .Select(image => (image.GetProperty("RelativePath").GetString(), image.GetProperty("Label").GetString())));
        // The reveal hands the main image's relative path to the host.
        Assert.Equal([main.RelativePath], Revealed);
    }

    [Fact]
    public async Task AStateWithNoMainImageYetSendsBackToMain()
    {
        var prop = AddProp("Block house", "Half built");
        var state = prop.States.Single();
        _cards.CurrentPropStateID = state._id;
        var cut = await OpenPropsTab();
        // With no main image the state panel asks for one first instead of attaching it.
        Assert.Contains("Make the main image first", cut.Find($"#{S(state)}attach").TextContent);

        // The go-main button clears the current state, opens the main look and focuses its chip.
        await Press(cut, $"#{S(state)}go-main");

        Assert.Null(_cards.CurrentPropStateID);
        Assert.Equal("true", cut.Find($"#{P(prop)}state-main").GetAttribute("aria-pressed"));
        Assert.NotNull(cut.Find($"#{P(prop)}composed"));
        Assert.Equal($"{P(prop)}state-main", Focused().Last());
    }

    [Fact]
    public async Task PicksChangesAndClearsThePropsReferenceImage()
    {
        var first = await AddFile("props/crane-1.png");
        var second = await AddFile("props/crane-2.png");
        var prop = AddProp("Crane");
        var cut = await OpenPropsTab();

        // Pick and change both open the picker for the prop's image slot, so the picker is opened
        // twice for the same target.
        await Press(cut, $"#{P(prop)}pick");
        await Pick(cut, first);
        Assert.Equal(first._id, (await SavedProp(prop._id)).ReferenceMediaItemID);

        await Press(cut, $"#{P(prop)}change");
        await Pick(cut, second);
        Assert.Equal(second._id, (await SavedProp(prop._id)).ReferenceMediaItemID);
        Assert.Contains("crane-2.png", cut.Find($"#{P(prop)}path").TextContent);

        // Clearing removes the image without opening the picker, and the pick button comes back.
        await Press(cut, $"#{P(prop)}clear");
        Assert.Null((await SavedProp(prop._id)).ReferenceMediaItemID);
        Assert.NotNull(cut.Find($"#{P(prop)}pick"));
        Assert.Equal([new ImageTarget(DragDropKind.SetPropImage, prop._id), new ImageTarget(DragDropKind.SetPropImage, prop._id)],
            _pickerOpenedFor);
    }

    [Fact]
    public async Task PicksAndClearsAStatesImage()
    {
        var picture = await AddFile("props/block-house-half-built.png");
        var prop = AddProp("Block house", "Half built");
        var state = prop.States.Single();
        _cards.CurrentPropStateID = state._id;
        var cut = await OpenPropsTab();

        await Press(cut, $"#{S(state)}pick");
        await Pick(cut, picture);
        // A state's picker opens for the SetPropStateImage slot with the state's id, not the
        // prop's.
        Assert.Equal([new ImageTarget(DragDropKind.SetPropStateImage, state._id)], _pickerOpenedFor);
        Assert.Equal(picture._id, (await SavedProp(prop._id)).States.Single().MediaItemID);
        Assert.NotNull(cut.Find($"#{S(state)}change"));

        await Press(cut, $"#{S(state)}clear");
        Assert.Null((await SavedProp(prop._id)).States.Single().MediaItemID);
        Assert.NotNull(cut.Find($"#{S(state)}pick"));
    }

    [Fact]
    public async Task RemovesAPropFromTheStoryboardAndItsShotsAndOpensTheOneBefore()
    {
        var crane = AddProp("Crane");
        var truck = AddProp("Truck", "Dented");
        var ball = AddProp("Ball");
        // Truck is in both shots, once in its Dented state and once in its main look; ball shares
        // the first shot.
        AddShot(new KeyframeProp(truck._id, truck.States[0]._id), new KeyframeProp(ball._id));
        AddShot(new KeyframeProp(truck._id));
        _cards.CurrentPropID = truck._id;
        var cut = await OpenPropsTab();

        await Press(cut, $"#{P(truck)}remove");
        Assert.Equal("Remove Truck?", cut.Find(".vp-modal-title").TextContent);
        var line = cut.Find($"#{P(truck)}remove-line");
        // The confirm line counts Truck's one state and the two shots it appears in.
        Assert.Equal(("1", "2"), (line.GetAttribute("data-state-count"), line.GetAttribute("data-shot-count")));
        await Press(cut, ".vp-modal-card .vp-btn-danger");

        var saved = await Saved();
        Assert.Equal([crane._id, ball._id], saved.Props.Select(prop => prop._id));
        // Removing the prop takes it out of every shot: the first keeps only ball and the second
        // is left empty.
        Assert.Equal([new KeyframeProp(ball._id)], saved.Keyframes[0].Props);
        Assert.Empty(saved.Keyframes[1].Props);
        // Crane stood before Truck in the list, so it becomes the current prop and its tab gets
        // focus.
        Assert.Equal(crane._id, _cards.CurrentPropID);
        Assert.NotNull(cut.Find($"#{P(crane)}look"));
        Assert.Equal($"vp-prop-tab-{crane._id:N}", Focused().Last());
    }

    protected override void Dispose(bool disposing)
    {
        // The save loop is disposed before the base tears the harness down.
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The Props tab as the workspace draws it: the prop list over the open storyboard, the cards
    /// it holds open, its edits and list changes going to the save loop, its picks to the picker,
    /// its refusals to the callout and its reveals to the host. The tab draws again after each of
    /// these, as the workspace does.
    /// </summary>
    private sealed class PropsTab : ComponentBase
    {
        [Parameter] public PropListTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var w = Workspace;
            // The sequence numbers are fixed for each parameter, so Blazor's diff matches them
            // between renders.
            builder.OpenComponent<PropList>(0);
            builder.AddComponentParameter(1, nameof(PropList.Storyboard), w.Storyboard);
            builder.AddComponentParameter(2, nameof(PropList.MediaByID), w.Media);
            builder.AddComponentParameter(3, nameof(PropList.CurrentID), w._cards.CurrentPropID);
            // The changed callbacks write the new ids into the tracker, making the current prop
            // and state a two-way binding held outside the list.
            builder.AddComponentParameter(4, nameof(PropList.CurrentIDChanged),
                EventCallback.Factory.Create<Guid?>(this, id => w._cards.CurrentPropID = id));
            builder.AddComponentParameter(5, nameof(PropList.CurrentStateID), w._cards.CurrentPropStateID);
            builder.AddComponentParameter(6, nameof(PropList.CurrentStateIDChanged),
                EventCallback.Factory.Create<Guid?>(this, id => w._cards.CurrentPropStateID = id));
            // Field edits go to Edited, commit requests to CommitNow, and list changes to
            // ChangeAndSave, which applies the change to the storyboard and saves it.
            builder.AddComponentParameter(7, nameof(PropList.OnChanged), EventCallback.Factory.Create(this, () => w._loop!.Edited()));
            builder.AddComponentParameter(8, nameof(PropList.OnCommitNow), EventCallback.Factory.Create(this, () => w._loop!.CommitNow()));
            builder.AddComponentParameter(9, nameof(PropList.OnListChange),
                EventCallback.Factory.Create<Action<Storyboard>>(this, change => w._loop!.ChangeAndSave(change)));
            // Each callback is created with this tab as its receiver, so Blazor draws the tab
            // again after the handler runs.
            builder.AddComponentParameter(10, nameof(PropList.OnPickImage), EventCallback.Factory.Create<ImageTarget>(this, target =>
            {
                // The target is recorded before the pick flow opens, so the order of openings can
                // be asserted.
                w._pickerOpenedFor.Add(target);
                w._pick!.Open(target, "opener");
            }));
            builder.AddComponentParameter(11, nameof(PropList.OnRefusal),
                EventCallback.Factory.Create<string>(this, reason => w._refusals.Add(reason)));
            builder.AddComponentParameter(12, nameof(PropList.OnReveal), EventCallback.Factory.Create<string>(this, path =>
            {
                // Revealed paths are collected for the tests to compare.
                w.Revealed.Add(path);
            }));
            builder.AddComponentParameter(13, nameof(PropList.OnGoToBasePrompt),
                EventCallback.Factory.Create(this, () => w._wentToBasePrompt++));
            builder.CloseComponent();
        }
    }
}

