/*
 * bUnit tests that render LocationList inside the LocationsTab host below. The host wires the list
 * to this class's current-card tracker, a StoryboardSaveLoop and a MediaPickFlow, all built by
 * Open. Each test saves the storyboard, opens the tab, drives inputs, clicks and modals, then
 * checks both the markup and the storyboard read back from the store. Interop calls for copying
 * and focusing, outbox sends and reveals are recorded by the harness and read back through the
 * small helpers.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Locations;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Locations/Scenes tab's jobs, through the location list as the workspace renders it: over
/// the open storyboard and its media, with its current location and view kept as the workspace
/// keeps them, typed edits and list changes going to a save loop over the storyboard, picks to the
/// workspace's pick flow and its picker, all over the host's stand-ins.
/// </summary>
public sealed class LocationListTests : WorkspaceHarness
{
    /// <summary>
    /// The backdrop prompt the kitchen starts with. A new location is expected to get the same text
    /// with its own name in place of "Kitchen".
    /// </summary>
    private const string Backdrop = "A backdrop: Kitchen. Empty, nobody in it.";

    /// <summary>
    /// Holds the current location and view between renders: the host reads it for the list's
    /// parameters and writes back through the change callbacks.
    /// </summary>
    private readonly CurrentCardTracker _cards = new();
    /// <summary>
    /// Null until Open runs, and the host dereferences both, so Open must come before any render.
    /// </summary>
    private StoryboardSaveLoop? _loop;
    private MediaPickFlow? _pick;

    public LocationListTests()
    {
        // The copy call reports success, and its invocations are read back by Copied.
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>
    /// Single() throws unless the storyboard holds exactly one location; each test adds at most the
    /// kitchen.
    /// </summary>
    private Location Kitchen => Storyboard.Locations.Single();

    /// <summary>
    /// Element ids for a location start "loc-" plus its id in "N" form, 32 hex digits with no
    /// hyphens.
    /// </summary>
    private string Prefix => $"loc-{Kitchen._id:N}-";

    private static string ViewPrefix(LocationView view) => $"locview-{view._id:N}-";

    /// <summary>Puts a kitchen in the storyboard, as saved, before the tab is opened.</summary>
    private async Task AddKitchen(Action<Location>? setUp = null)
    {
        // The setUp callback lets a test add views or fields before the save, so the loop starts
        // from a stored state that already has them.
        var kitchen = new Location { Name = "Kitchen", BackdropPrompt = Backdrop };
        setUp?.Invoke(kitchen);
        Storyboard.Locations.Add(kitchen);
        await Save();
    }

    /// <summary>
    /// Opens the tab as the workspace does: a save loop and a pick flow over the storyboard on
    /// screen, and the list inside the workspace's cascade.
    /// </summary>
    private IRenderedComponent<LocationsTab> Open()
    {
        // The loop gets the harness's time source, so its timing follows the tests rather than the
        // clock.
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), time: Time);
        _pick = new MediaPickFlow(Service<IMediaItemQueries>(), Service<IMediaStyleStampCommands>(),
            Service<IMediaOverlayReconciler>(), Service<IFirstFrameImageWriter>(), Service<IErrorLogger>(), _cards);
        // Attach ties picks to the storyboard and the loop, so a chosen image is written into the
        // storyboard and saved through the same loop as typed edits.
        _pick.Attach(Storyboard, _loop);
        return RenderInWorkspace<LocationsTab>(p => p.Add(x => x.Workspace, this));
    }

    /// <summary>The storyboard as the store holds it now.</summary>
    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    /// <summary>
    /// Read from the store, not from the in-memory storyboard, so an assertion proves the edit was
    /// saved.
    /// </summary>
    private async Task<Location> SavedKitchen() => (await Saved()).Locations.Single();

    /// <summary>Picks the file in the workspace's open picker and uses it.</summary>
    private static async Task PickInPicker(IRenderedComponent<LocationsTab> cut, MediaItem file)
    {
        // Ticks the picker's checkbox whose value is the file's path, confirms, then waits for the
        // picker to vanish, which happens once the pick flow has cleared its target and the host
        // re-renders.
        await cut.WaitForElement($"input[value='{file.RelativePath}']").ChangeAsync(new() { Value = true });
        await cut.Find(".files-picker-confirm").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".files-picker")));
    }

    /// <summary>
    /// The first argument of each copy call is the copied text.
    /// </summary>
    private string[] Copied() =>
        [.. Module.Invocations["copyText"].Select(invocation => (string)invocation.Arguments[0]!)];

    /// <summary>
    /// Each outbox entry is parsed as JSON so tests can read Prompt, SaveAs and References.
    /// </summary>
    private JsonElement[] Sent() => [.. Outbox().Select(send => JsonDocument.Parse(send).RootElement)];

    private string[] Focused() =>
        [.. Module.Invocations["focusElement"].Select(invocation => (string)invocation.Arguments[0]!)];

    /// <summary>
    /// The loop is disposed before the harness so it does not keep running after the test.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    [Fact]
    public async Task AddsALocationWithItsBackdropPromptStarted()
    {
        // An empty storyboard is saved first so Saved can read it back after the add.
        await Save();
        var cut = Open();
        Assert.Contains("No locations yet", cut.Markup);

        // The padding is expected to be trimmed from the stored name.
        cut.Find("#location-new-name").Input("  Kitchen at dusk ");
        await cut.Find("form.vp-sheet-add").SubmitAsync(new());

        var saved = await SavedKitchen();
        Assert.Equal("Kitchen at dusk", saved.Name);
        Assert.Equal("A backdrop: Kitchen at dusk. Empty, nobody in it.", saved.BackdropPrompt);
        // The new location becomes the current tab, and its prompt field takes focus.
        Assert.Equal("true", cut.Find($"#vp-location-tab-{saved._id:N}").GetAttribute("aria-selected"));
        Assert.Equal(saved.BackdropPrompt, cut.Find($"#loc-{saved._id:N}-prompt").GetAttribute("value"));
        Assert.Contains($"loc-{saved._id:N}-prompt", Focused());
    }

    [Fact]
    public async Task RenamesTheLocationAndWritesItsNotes()
    {
        await AddKitchen();
        var cut = Open();

        cut.Find($"#{Prefix}name").Input("Farm kitchen");
        cut.Find($"#{Prefix}notes").Input("Where the family eats.");
        // Blurring notes commits both pending edits in one save, so the rename is stored as well.
        await cut.Find($"#{Prefix}notes").BlurAsync(new());

        var saved = await SavedKitchen();
        Assert.Equal("Farm kitchen", saved.Name);
        Assert.Equal("Where the family eats.", saved.Notes);
        // The tab label follows the new name.
        Assert.Equal("Farm kitchen", cut.Find($"#vp-location-tab-{saved._id:N}").TextContent.Trim());
    }

    [Fact]
    public async Task LightingAndMoodRewriteTheBackdropPromptsClosingLine()
    {
        await AddKitchen();
        Storyboard.BasePrompt.Lighting = "Soft daylight";
        var cut = Open();
        // The board's lighting appears as a placeholder; the location's own field stays empty.
        Assert.Equal("Soft daylight", cut.Find($"#{Prefix}lighting").GetAttribute("placeholder"));

        cut.Find($"#{Prefix}lighting").Input("d");
        // Two inputs in a row keep only the last value.
        cut.Find($"#{Prefix}lighting").Input("dusk");
        cut.Find($"#{Prefix}mood").Input("calm");
        await cut.Find($"#{Prefix}mood").BlurAsync(new());

        var saved = await SavedKitchen();
        Assert.Equal(("dusk", "calm"), (saved.Lighting, saved.Mood));
        // Lighting and mood are appended as a closing line after the backdrop text.
        Assert.Equal(Backdrop + "\nLighting: dusk. Mood: calm.", saved.BackdropPrompt);
        Assert.Equal(saved.BackdropPrompt, cut.Find($"#{Prefix}prompt").GetAttribute("value"));

        cut.Find($"#{Prefix}lighting").Input("");
        await cut.Find($"#{Prefix}lighting").BlurAsync(new());

        // With lighting cleared, only its part of the closing line goes; the mood stays.
        Assert.Equal(Backdrop + "\nMood: calm.", (await SavedKitchen()).BackdropPrompt);
    }

    [Fact]
    public async Task EditsCopiesAndSendsTheBackdropPrompt()
    {
        await AddKitchen();
        Storyboard.BasePrompt.Style = "Flat colours, thick ink lines.";
        Storyboard.BasePrompt.Mood = "Warm";
        var cut = Open();

        const string written = Backdrop + "\nA long oak table under the window.";
        cut.Find($"#{Prefix}prompt").Input(written);
        await cut.Find($"#{Prefix}prompt").BlurAsync(new());

        Assert.Equal(written, (await SavedKitchen()).BackdropPrompt);
        // Composed prompt: the board style, a blank line, the location's own prompt, then the
        // board mood line, since the kitchen sets no mood of its own.
        const string composed = "Flat colours, thick ink lines.\n\n" + written + "\nMood: Warm.";
        Assert.Equal(composed, cut.Find($"#{Prefix}composed").TextContent);

        await cut.Find($"#{Prefix}prompt-area .vp-copy-button").ClickAsync(new());
        Assert.Equal([composed], Copied());

        await cut.Find($"#{Prefix}composed-send").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Single(Sent()));
        Assert.Equal(composed, Sent()[0].GetProperty("Prompt").GetString());
        // The file to save is named from the lowercased location name plus a take number, under
        // "generated/".
        Assert.Equal("generated/location-kitchen-take-1.png", Sent()[0].GetProperty("SaveAs").GetString());
    }

    [Fact]
    public async Task SetsTheLineAndBackgroundTint()
    {
        await AddKitchen();
        var cut = Open();
        // The tint fields stay hidden until "more" is opened.
        Assert.Empty(cut.FindAll($"#{Prefix}tint-line"));

        await cut.Find($"#{Prefix}more-toggle").ClickAsync(new());
        cut.Find($"#{Prefix}tint-line").Input("#1F3A5F");
        await cut.Find($"#{Prefix}tint-line").BlurAsync(new());
        await cut.Find($"#{Prefix}tint-background-pick").ChangeAsync(new() { Value = "#f4efe6" });

        var saved = await SavedKitchen();
        // The typed line colour is stored lowercased, as the colour picker's value already is.
        Assert.Equal(("#1f3a5f", "#f4efe6"), (saved.Tint?.LineColour, saved.Tint?.BackgroundColour));
        Assert.EndsWith("Draw the lines in #1f3a5f and the background in #f4efe6.", cut.Find($"#{Prefix}composed").TextContent);
    }

    [Fact]
    public async Task AddsAViewAndEditsItsNameLightingMoodAndWhatChanges()
    {
        await AddKitchen(kitchen => kitchen.Lighting = "Dusk");
        var cut = Open();

        cut.Find($"#{Prefix}new-view").Input("Night");
        // The new view becomes the pressed chip, and its what-changes field takes focus.
        await cut.Find("form.vp-variant-add").SubmitAsync(new());

        var view = Kitchen.Views.Single();
        var at = ViewPrefix(view);
        Assert.Equal("Night", (await SavedKitchen()).Views.Single().Name);
        Assert.Equal("true", cut.Find($"#{at}chip").GetAttribute("aria-pressed"));
        Assert.Contains($"{at}what-changes", Focused());
        Assert.Equal("Dusk", cut.Find($"#{at}lighting").GetAttribute("placeholder"));
        // With no lighting of its own, the view shows the location's "Dusk" as a placeholder,
        // labelled as coming from the location.
        Assert.Equal("from location", cut.Find($"#{at}lighting-source").TextContent);

        cut.Find($"#{at}name").Input("Night, rain");
        cut.Find($"#{at}lighting").Input("Moonlight");
        cut.Find($"#{at}mood").Input("Lonely");
        await cut.Find($"#{at}mood").BlurAsync(new());
        cut.Find($"#{at}what-changes").Input("Rain on the window");
        // The view fields are committed in two blurs; all four are expected in the store
        // afterwards.
        await cut.Find($"#{at}what-changes").BlurAsync(new());

        var saved = (await SavedKitchen()).Views.Single();
        Assert.Equal(("Night, rain", "Moonlight", "Lonely", "Rain on the window"),
            (saved.Name, saved.Lighting, saved.Mood, saved.Prompt));
        Assert.Equal("Night, rain", cut.Find($"#{at}chip").TextContent);
    }

    [Fact]
    public async Task CopiesAndSendsAViewPromptWithTheMainImageAttached()
    {
        var main = await AddFile("generated/location-kitchen.png");
        await AddKitchen(kitchen =>
        {
            kitchen.ReferenceMediaItemID = main._id;
            kitchen.Views.Add(new LocationView { Name = "Night", Prompt = "Blue night light", Lighting = "Moonlight" });
        });
        var view = Kitchen.Views.Single();
        var at = ViewPrefix(view);
        var cut = Open();
        await cut.Find($"#{at}chip").ClickAsync(new());

        // The view prompt names the main image's file and asks for the same empty backdrop, adding
        // only the view's change and its own lighting.
        const string prompt = "Draw the place in the attached main image (location-kitchen.png) again: "
            + "the same backdrop from the same side, empty, nobody in it.\n"
            + "Change only this: Blue night light.\nLighting: Moonlight.";
        Assert.Equal(prompt, cut.Find($"#{at}prompt").TextContent);

        await cut.Find($"#{at}prompt-area .vp-copy-button").ClickAsync(new());
        Assert.Equal([prompt], Copied());

        await cut.Find($"#{at}prompt-send").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Single(Sent()));
        Assert.Equal(prompt, Sent()[0].GetProperty("Prompt").GetString());
        var reference = Sent()[0].GetProperty("References").EnumerateArray().Single();
        // The send attaches the location's main image as a reference labelled "main image".
        Assert.Equal((main.RelativePath, "main image"),
            (reference.GetProperty("RelativePath").GetString(), reference.GetProperty("Label").GetString()));

        await cut.Find($"#{at}attach-reveal").ClickAsync(new());
        // Revealing the attachment passes its relative path to OnReveal, which the host records.
        Assert.Equal([main.RelativePath], Revealed);
    }

    [Fact]
    public async Task AViewWithNoMainImageYetSendsItsMakerBackToMain()
    {
        await AddKitchen(kitchen => kitchen.Views.Add(new LocationView { Name = "Night" }));
        var at = ViewPrefix(Kitchen.Views.Single());
        var cut = Open();
        await cut.Find($"#{at}chip").ClickAsync(new());

        // With no main image yet, the prompt leaves out the file name.
        Assert.StartsWith("Draw the place in the attached main image again:", cut.Find($"#{at}prompt").TextContent);
        await cut.Find($"#{at}go-main").ClickAsync(new());

        Assert.Equal("true", cut.Find($"#{Prefix}view-main").GetAttribute("aria-pressed"));
        Assert.NotNull(cut.Find($"#{Prefix}prompt"));
        // The go-main button switches to the main view and moves focus to its chip.
        Assert.Equal(Prefix + "view-main", Focused().Last());
    }

    [Fact]
    public async Task PicksAndClearsTheLocationsReferenceImage()
    {
        var picture = await AddFile("generated/kitchen-final.png");
        await AddKitchen();
        var cut = Open();

        await cut.Find($"#{Prefix}pick").ClickAsync(new());
        await PickInPicker(cut, picture);

        Assert.Equal(picture._id, (await SavedKitchen()).ReferenceMediaItemID);
        // The path text updates only after a re-render, so it is awaited rather than read at once.
        cut.WaitForAssertion(() => Assert.Contains("kitchen-final.png", cut.Find($"#{Prefix}path").TextContent));

        await cut.Find($"#{Prefix}clear").ClickAsync(new());

        Assert.Null((await SavedKitchen()).ReferenceMediaItemID);
        // After clearing, the pick button returns in place of the picked file.
        Assert.NotNull(cut.Find($"#{Prefix}pick"));
    }

    [Fact]
    public async Task PicksChangesAndClearsAViewsReferenceImage()
    {
        var first = await AddFile("generated/kitchen-night-1.png");
        var second = await AddFile("generated/kitchen-night-2.png");
        await AddKitchen(kitchen => kitchen.Views.Add(new LocationView { Name = "Night" }));
        var at = ViewPrefix(Kitchen.Views.Single());
        var cut = Open();
        await cut.Find($"#{at}chip").ClickAsync(new());

        await cut.Find($"#{at}pick").ClickAsync(new());
        await PickInPicker(cut, first);
        Assert.Equal(first._id, (await SavedKitchen()).Views.Single().MediaItemID);

        // Once a view has a picture, "change" takes the place of "pick" and opens the picker
        // again.
        await cut.WaitForElement($"#{at}change").ClickAsync(new());
        await PickInPicker(cut, second);
        Assert.Equal(second._id, (await SavedKitchen()).Views.Single().MediaItemID);
        cut.WaitForAssertion(() => Assert.Contains("kitchen-night-2.png", cut.Find($"#{at}path").TextContent));

        await cut.Find($"#{at}clear").ClickAsync(new());

        Assert.Null((await SavedKitchen()).Views.Single().MediaItemID);
        Assert.NotNull(cut.Find($"#{at}pick"));
    }

    [Fact]
    public async Task RemovesAViewAndTheShotsThatUsedItGoBackToMain()
    {
        await AddKitchen(kitchen => kitchen.Views.Add(new LocationView { Name = "Night" }));
        var view = Kitchen.Views.Single();
        Storyboard.Keyframes.Add(new Keyframe { Sequence = 1, LocationID = Kitchen._id, LocationViewID = view._id });
        await Save();
        var at = ViewPrefix(view);
        var cut = Open();
        await cut.Find($"#{at}chip").ClickAsync(new());

        await cut.Find($"#{at}remove").ClickAsync(new());
        Assert.Equal("Remove Night?", cut.Find(".vp-modal-title").TextContent);
        // The confirm text counts the shots that used the view; confirming resets them to the
        // location's main image.
        Assert.Contains("1 shot that used it goes back to the main image.", cut.Find(".vp-modal-body").TextContent);
        await cut.Find(".vp-modal-foot .vp-btn-danger").ClickAsync(new());

        var saved = await Saved();
        Assert.Empty(saved.Locations.Single().Views);
        Assert.Equal((Kitchen._id, (Guid?)null), (saved.Keyframes.Single().LocationID, saved.Keyframes.Single().LocationViewID));
        Assert.Empty(cut.FindAll(".vp-modal-card"));
        Assert.Equal("true", cut.Find($"#{Prefix}view-main").GetAttribute("aria-pressed"));
    }

    [Fact]
    public async Task RemovesTheMainViewByChoosingTheViewThatReplacesIt()
    {
        var nightPicture = await AddFile("generated/kitchen-night.png");
        await AddKitchen(kitchen =>
        {
            kitchen.Views.Add(new LocationView { Name = "Morning" });
            kitchen.Views.Add(new LocationView { Name = "Night", Prompt = "Blue night light", MediaItemID = nightPicture._id });
        });
        var night = Kitchen.Views[1];
        Storyboard.Keyframes.Add(new Keyframe { Sequence = 1, LocationID = Kitchen._id });
        Storyboard.Keyframes.Add(new Keyframe { Sequence = 2, LocationID = Kitchen._id, LocationViewID = night._id });
        await Save();
        var cut = Open();

        await cut.Find($"#{Prefix}main-remove").ClickAsync(new());
        Assert.Equal("Remove Kitchen's main view?", cut.Find(".vp-modal-title").TextContent);
        // Before any choice the first other view, Morning, is the replacement, and it has no
        // picture.
        Assert.Equal("Morning has no picture yet, so the main will have none.", cut.Find($"#{Prefix}replace-shots").TextContent);

        await cut.Find($"#{ViewPrefix(night)}replacement").ChangeAsync(new() { Value = true });
        // Choosing Night updates the text: the one shot on the main image will now use Night's
        // picture.
        Assert.Equal("1 shot uses the main image and will now use Night's picture.", cut.Find($"#{Prefix}replace-shots").TextContent);
        Assert.Equal("Night's own prompt is dropped. The backdrop prompt stays with the main.",
            cut.Find($"#{Prefix}replace-prompt-dropped").TextContent);
        await cut.Find(".vp-modal-foot .vp-btn-danger").ClickAsync(new());

        var saved = await Saved();
        var kitchen = saved.Locations.Single();
        Assert.Equal(nightPicture._id, kitchen.ReferenceMediaItemID);
        Assert.Equal(["Morning"], kitchen.Views.Select(view => view.Name));
        Assert.Equal(Backdrop, kitchen.BackdropPrompt);
        // Both shots end with no view: the one on Night now uses the main, which took Night's
        // picture, and the one on the main stays there.
        Assert.All(saved.Keyframes, shot => Assert.Null(shot.LocationViewID));
        // The main view is selected again after the swap.
        Assert.Equal("true", cut.Find($"#{Prefix}view-main").GetAttribute("aria-pressed"));
    }

    [Fact]
    public async Task SaysTheMainViewCannotGoWhileThereIsNoOtherView()
    {
        await AddKitchen();
        var cut = Open();

        await cut.Find($"#{Prefix}main-remove").ClickAsync(new());

        Assert.Equal("Kitchen has no other view", cut.Find(".vp-modal-title").TextContent);
        // With no other view, the main cannot be removed and only a notice is shown; closing it
        // changes nothing in the store.
        Assert.Equal("Add another view first, so it can become the main, or remove the location.",
            cut.Find($"#{Prefix}only-view").TextContent);
        await cut.Find($"#{Prefix}only-view-close").ClickAsync(new());
        Assert.Empty(cut.FindAll(".vp-modal-card"));
        Assert.Single((await Saved()).Locations);
    }

    [Fact]
    public async Task RemovesALocationAndTheShotsSetThereLoseIt()
    {
        await AddKitchen(kitchen => kitchen.Views.Add(new LocationView { Name = "Night" }));
        Storyboard.Keyframes.Add(new Keyframe
        {
            Sequence = 1, LocationID = Kitchen._id, LocationViewID = Kitchen.Views[0]._id,
        });
        await Save();
        var cut = Open();

        await cut.Find($"#{Prefix}remove").ClickAsync(new());
        Assert.Equal("Remove Kitchen?", cut.Find(".vp-modal-title").TextContent);
        // Removing the location is expected to clear both the location and the view on every shot
        // set there.
        Assert.Equal("1 shot is set here and loses its location.", cut.Find($"#{Prefix}remove-shots").TextContent);
        await cut.Find(".vp-modal-foot .vp-btn-danger").ClickAsync(new());

        var saved = await Saved();
        Assert.Empty(saved.Locations);
        Assert.Equal(((Guid?)null, (Guid?)null), (saved.Keyframes.Single().LocationID, saved.Keyframes.Single().LocationViewID));
        Assert.Contains("No locations yet", cut.Markup);
        // Focus goes to the new-location name field once the list is empty.
        Assert.Equal("location-new-name", Focused().Last());
    }

    /// <summary>
    /// The Locations/Scenes tab as the workspace renders it: the list bound to the workspace's
    /// current cards, edits to its save loop, list changes applied and saved through the loop,
    /// picks opening the workspace's picker, reveals noted by the test.
    /// </summary>
    public sealed class LocationsTab : ComponentBase
    {
        /// <summary>
        /// The test class itself, so the host can reach its storyboard, media, tracker, loop and
        /// pick flow.
        /// </summary>
        [Parameter, EditorRequired]
        public LocationListTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var workspace = Workspace;
            // Null-forgiving: Open sets both before rendering.
            var loop = workspace._loop!;
            var pick = workspace._pick!;
            var cards = workspace._cards;

            builder.OpenComponent<LocationList>(0);
            builder.AddComponentParameter(1, nameof(LocationList.Storyboard), workspace.Storyboard);
            builder.AddComponentParameter(2, nameof(LocationList.MediaByID), workspace.Media);
            builder.AddComponentParameter(3, nameof(LocationList.CurrentID), cards.CurrentLocationID);
            // The callbacks write the new id back into the tracker, so the next render passes it
            // in as CurrentID.
            builder.AddComponentParameter(4, nameof(LocationList.CurrentIDChanged),
                EventCallback.Factory.Create<Guid?>(this, id => cards.CurrentLocationID = id));
            builder.AddComponentParameter(5, nameof(LocationList.CurrentViewID), cards.CurrentLocationViewID);
            builder.AddComponentParameter(6, nameof(LocationList.CurrentViewIDChanged),
                EventCallback.Factory.Create<Guid?>(this, id => cards.CurrentLocationViewID = id));
            // Typed edits go to Edited and are held until CommitNow, which the list calls on blur.
            builder.AddComponentParameter(7, nameof(LocationList.OnChanged), EventCallback.Factory.Create(this, loop.Edited));
            builder.AddComponentParameter(8, nameof(LocationList.OnCommitNow), EventCallback.Factory.Create(this, loop.CommitNow));
            // List changes arrive as an action on the storyboard, which the loop applies and then
            // saves.
            builder.AddComponentParameter(9, nameof(LocationList.OnListChange),
                EventCallback.Factory.Create<Action<Storyboard>>(this, loop.ChangeAndSave));
            // Every image pick opens the pick flow on the given target with an empty second
            // argument.
            builder.AddComponentParameter(10, nameof(LocationList.OnPickImage),
                EventCallback.Factory.Create<ImageTarget>(this, target => pick.Open(target, "")));
            builder.AddComponentParameter(11, nameof(LocationList.OnReveal),
                EventCallback.Factory.Create<string>(this, workspace.Revealed.Add));
            builder.CloseComponent();

            // The picker is rendered only while the pick flow has a target; picking or cancelling
            // clears it and the dialog goes away on the next render.
            if (pick.Target is not null)
            {
                builder.OpenComponent<MediaPickerDialog>(13);
                builder.AddComponentParameter(14, nameof(MediaPickerDialog.AllowMultiple), false);
                builder.AddComponentParameter(15, nameof(MediaPickerDialog.ImagesOnly), true);
                builder.AddComponentParameter(16, nameof(MediaPickerDialog.NonImageReason), pick.NonImageReason);
                // The picker starts in the storyboard's bin folder and allows one image only.
                builder.AddComponentParameter(17, nameof(MediaPickerDialog.StartFolder), workspace.Storyboard.BinFolder);
                builder.AddComponentParameter(18, nameof(MediaPickerDialog.Title), "Pick an image");
                builder.AddComponentParameter(19, nameof(MediaPickerDialog.ConfirmVerb), "Use");
                // The chosen entries go to the pick flow, which applies them to the target through
                // the save loop.
                builder.AddComponentParameter(20, nameof(MediaPickerDialog.OnPicked),
                    EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, pick.ImagePicked));
                builder.AddComponentParameter(21, nameof(MediaPickerDialog.OnCancel),
                    EventCallback.Factory.Create(this, () => pick.Cancel()));
                builder.CloseComponent();
            }
        }
    }
}
