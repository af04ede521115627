/*
 * Drives the storyboard page end to end through bUnit against the harness's services. Each test
 * seeds the harness storyboard, saves it through the JSON storyboard store, renders StoryboardPage
 * with that storyboard's ID and waits for the title box, which marks a finished load. It then acts
 * on the markup with clicks, key presses, typing and blurs, and checks both the rendered page and
 * what the store now holds. Stored reads the record back from the store, so assertions see saved
 * state rather than the page's in-memory copy. The failed-save and failed-load tests change the
 * services or the stored file before rendering.
 */
using AngleSharp.Dom;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Defaults;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Pages;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The storyboard workspace's shell jobs, through StoryboardPage with the host's stand-ins: the
/// storyboard saved in the storyboard store and the page rendered with its ID.
/// </summary>
public sealed class StoryboardPageTests : WorkspaceHarness
{
    /// <summary>
    /// Resolved from the harness's service provider on each use, so the page and the tests read and
    /// write the same store.
    /// </summary>
    private JsonStoryboardStore Store => Service<JsonStoryboardStore>();

    /// <summary>
    /// Reads the persisted record by the harness storyboard's ID and blocks on the result. Its
    /// fields show what actually reached the store, which can lag behind what the page shows.
    /// </summary>
    private Storyboard Stored() => Store.ByID(Storyboard._id).Result!;

    /// <summary>Saves the storyboard and renders the page for it, once its title box shows.</summary>
    private async Task<IRenderedComponent<StoryboardPage>> Open()
    {
        // The store stamps the storyboard it is given, so the harness's copy keeps its ID and version.
        await Store.Save(Storyboard);
        // Open saves first and then renders; Show on its own re-renders a storyboard that is
        // already stored.
        return Show();
    }

    private IRenderedComponent<StoryboardPage> Show()
    {
        // The page's only parameter is the storyboard ID, so what it shows comes from the store
        // and not from the harness object.
        var cut = Render<StoryboardPage>(p => p.Add(page => page.ID, Storyboard._id));
        // The title input appears only once loading has succeeded, so any test that opens through
        // here starts from a loaded page. A page that fails to load never shows it, and that is
        // why the failed-load test renders directly.
        cut.WaitForElement("#vp-storyboard-title");
        return cut;
    }

    /// <summary>
    /// Matches on trimmed text content, and Single throws when no button or more than one button
    /// carries that label.
    /// </summary>
    private static IElement Button(IRenderedComponent<StoryboardPage> cut, string text) =>
        cut.FindAll("button").Single(button => button.TextContent.Trim() == text);

    private static Task Click(IElement element) => element.ClickAsync(new MouseEventArgs());

    private static Task Key(IElement element, string key) => element.KeyDownAsync(new KeyboardEventArgs { Key = key });

    private static Task Type(IElement element, string text) => element.InputAsync(new ChangeEventArgs { Value = text });

    /// <summary>
    /// Covers three title paths: a padded title is trimmed and saved on blur, a blank title is
    /// refused with the old one restored, and Escape drops typed text without saving.
    /// </summary>
    [Fact]
    public async Task RenamesTheStoryboardRefusingAnEmptyTitleAndEscapePutsItBack()
    {
        var cut = await Open();
        // The friendly ID shown for the first storyboard is expected to read S-001.
        Assert.Equal("S-001", cut.Find(".vp-friendly-id").TextContent);

        await Type(cut.Find("#vp-storyboard-title"), "  Acme Plumbing ");
        await cut.Find("#vp-storyboard-title").BlurAsync(new FocusEventArgs());
        // The value typed was "  Acme Plumbing ", so this checks that surrounding spaces are
        // trimmed before saving. WaitForAssertion retries because the save may finish after the
        // blur handler returns.
        cut.WaitForAssertion(() => Assert.Equal("Acme Plumbing", Stored().Title));

        await Type(cut.Find("#vp-storyboard-title"), " ");
        await cut.Find("#vp-storyboard-title").BlurAsync(new FocusEventArgs());
        // A title that is only whitespace counts as empty. The status line explains the refusal,
        // and the next assertion checks that the input is reset to the saved title.
        Assert.Equal("A storyboard needs a title. The previous title is kept.", cut.Find("#vp-workspace-status").TextContent);
        Assert.Equal("Acme Plumbing", cut.Find("#vp-storyboard-title").GetAttribute("value"));

        await Type(cut.Find("#vp-storyboard-title"), "Draft");
        // Escape reverts the input to the saved title. The stored title stays unchanged, which
        // shows that "Draft" was never written.
        await Key(cut.Find("#vp-storyboard-title"), "Escape");
        Assert.Equal("Acme Plumbing", cut.Find("#vp-storyboard-title").GetAttribute("value"));
        Assert.Equal("Acme Plumbing", Stored().Title);
    }

    [Fact]
    public async Task EachPictureToCheckOpensItsRecord()
    {
        var picture = Guid.NewGuid();
        // Both records point at the same picture. Each stamp records a look text ("red", "short")
        // that differs from the record's current Look ("brass", "tall"), and the count below
        // expects both records to be flagged.
        PictureStamp StampSaying(string text) => new() { MediaItemID = picture, Texts = [new() { Field = "look", Text = text }] };
        var prop = new Prop { Name = "Lamp", Look = "brass", ReferenceMediaItemID = picture, PictureStamp = StampSaying("red") };
        var sheet = new CharacterSheet { Name = "Anna", Look = "tall", ReferenceMediaItemID = picture, PictureStamp = StampSaying("short") };
        Storyboard.Props.Add(prop);
        Storyboard.CharacterSheets.Add(sheet);
        var cut = await Open();

        // Two flagged records give the plural label, so the count comes from the storyboard's
        // props and character sheets together.
        Assert.Equal("2 pictures to check", cut.Find("#vp-picture-checks").TextContent);
        await Click(cut.Find("#vp-picture-checks"));
        await Click(cut.Find($"[data-picture-check-record='{prop._id}']"));
        // Choosing a prop's entry is expected to select the Props work tab, and the next pick
        // should select the Characters tab.
        cut.WaitForAssertion(() => Assert.Equal("true", cut.Find("#vp-work-tab-props").GetAttribute("aria-selected")));

        await Click(cut.Find("#vp-picture-checks"));
        await Click(cut.Find($"[data-picture-check-record='{sheet._id}']"));
        cut.WaitForAssertion(() => Assert.Equal("true", cut.Find("#vp-work-tab-characters").GetAttribute("aria-selected")));
        // The checks list is expected to close after an entry is chosen.
        Assert.Empty(cut.FindAll("#vp-picture-checks-list"));
    }

    [Fact]
    public async Task ACardShowsAnEndImageFromOutsideTheBinFolder()
    {
        // The file lies under FilesRoot but outside the storyboard's bin folder, so its media row
        // only exists after the reconcile below.
        var file = Path.Combine(FilesRoot, "elsewhere", "end.png");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The content is plain text, because the test checks only that the card draws an end-image
        // element and not that the picture decodes.
        await File.WriteAllTextAsync(file, "picture");
        // Reconciling the "elsewhere" folder for this storyboard creates the media item that the
        // next line looks up by relative path.
        await Service<IMediaOverlayReconciler>().Reconcile("Storyboard", Storyboard._id, "elsewhere");
        var end = await Service<IMediaItemQueries>().ByRelativePath("elsewhere/end.png");
        Storyboard.Keyframes.Add(new Keyframe { StoryboardID = Storyboard._id, Sequence = 1, DurationSeconds = 4, EndImageMediaItemID = end!._id });

        var cut = await Open();

        cut.WaitForElement(".vp-keyframe-end");
    }

    [Fact]
    public async Task ShowsHidesAndResizesThePanesAndRemembersThemWhileTheSessionLasts()
    {
        var cut = await Open();
        await Click(Button(cut, "Hide media"));
        // Arrow keys on a focused splitter resize its pane by keyboard. Only the chat splitter is
        // pressed here, with the media pane hidden.
        await Key(cut.Find("#vp-chat-splitter"), "ArrowLeft");

        Assert.Contains("media-collapsed", cut.Find(".vp-workspace").ClassName);
        // A hidden media pane drops its splitter from the markup altogether rather than disabling
        // it.
        Assert.Empty(cut.FindAll("#vp-media-splitter"));
        Assert.Contains("--vp-chat-width: 776px", cut.Find(".vp-workspace").GetAttribute("style"));
        // The remembered state holds the media width, the chat width and whether each pane is
        // hidden, in the order the assertions in this test use. Here the media pane is hidden and
        // the chat pane is shown.
        Assert.Equal(new WorkspacePanelState(280, 776, true, false), Service<IWorkspacePanelMemory>().Recall());

        // Disposing the rendered components and rendering again with the same service provider
        // shows that the layout comes back from the panel memory service and not from component
        // state.
        await DisposeComponentsAsync();
        cut = Show();
        Assert.Contains("media-collapsed", cut.Find(".vp-workspace").ClassName);
        Assert.Equal("776", cut.Find("#vp-chat-splitter").GetAttribute("aria-valuenow"));

        await Click(Button(cut, "Show media"));
        await Click(Button(cut, "Hide chat"));
        // The media splitter starts at 280 and one ArrowRight takes it to 296, a 16-pixel step, as
        // the recalled state below shows.
        await Key(cut.Find("#vp-media-splitter"), "ArrowRight");
        // Exactly one collapse class may be present, so showing media must remove media-collapsed
        // when chat-collapsed is added.
        Assert.Equal("chat-collapsed", cut.Find(".vp-workspace").ClassList.Single(name => name.EndsWith("collapsed")));
        Assert.Equal(new WorkspacePanelState(296, 776, false, true), Service<IWorkspacePanelMemory>().Recall());
    }

    [Fact]
    public async Task TheNarrowLayoutShowsOnePaneAtATime()
    {
        var cut = await Open();
        // The work pane is the one active at first. Choosing the media tab moves the active pane,
        // and the other two panes are marked inactive.
        Assert.DoesNotContain("is-inactive", cut.Find("#vp-pane-panel-work").ClassName);

        await Click(cut.Find("#vp-pane-tab-media"));

        Assert.DoesNotContain("is-inactive", cut.Find("#vp-pane-panel-media").ClassName);
        Assert.Contains("is-inactive", cut.Find("#vp-pane-panel-work").ClassName);
        Assert.Contains("is-inactive", cut.Find("#vp-pane-panel-chat").ClassName);
        Assert.Equal("true", cut.Find("#vp-pane-tab-media").GetAttribute("aria-selected"));
    }

    [Fact]
    public async Task SwitchingTabsSavesTheTypedEditsFirst()
    {
        var shot = new Keyframe { StoryboardID = Storyboard._id, Sequence = 1, SceneNumber = 1, DurationSeconds = 4 };
        Storyboard.Keyframes.Add(shot);
        var cut = await Open();
        await Click(cut.Find("#vp-work-tab-script"));

        // The script row's text area ID is derived from the keyframe through ScriptRow, so the
        // test does not need to know the ID's format.
        await Type(cut.Find("#" + ScriptRow.TextAreaIDOf(shot)), "Anna opens her eyes.");
        // Typing alone does not save yet; the stored narration is still empty at this point.
        Assert.Equal("", Stored().Keyframes[0].Narration);
        await Click(cut.Find("#vp-work-tab-story"));

        // Switching tabs writes the pending text before the Story tab is shown, so both the saved
        // narration and the tab selection are checked after one click.
        Assert.Equal("Anna opens her eyes.", Stored().Keyframes[0].Narration);
        Assert.Equal("true", cut.Find("#vp-work-tab-story").GetAttribute("aria-selected"));
    }

    [Fact]
    public async Task LeavingAfterAFailedSaveAsksWhetherToLeaveOrStay()
    {
        // Registering UnconfiguredStoryboardStore as the storyboard commands makes every save from
        // the page fail. Open still works because it saves through the JSON store directly.
        Services.AddSingleton<IStoryboardCommands>(new UnconfiguredStoryboardStore());
        var cut = await Open();
        var navigation = Service<BunitNavigationManager>();
        var here = navigation.Uri;
        await Type(cut.Find("#vp-storyboard-title"), "Acme Plumbing");
        await Key(cut.Find("#vp-storyboard-title"), "Enter");
        // Enter commits the title, and the save status reports the store's failure message after
        // the "Not saved: " prefix.
        cut.WaitForAssertion(() => Assert.Contains(
            "Not saved: " + UnconfiguredStoryboardStore.NotConfiguredMessage, cut.Find(".vp-save-status").TextContent));

        // The first navigation is intercepted. The page is expected to ask whether to leave,
        // quoting the last save error.
        navigation.NavigateTo("presentations");
        cut.WaitForAssertion(() => Assert.Contains("Your last change didn't save: No storyboard store is set up in this app.", cut.Markup));
        await Click(Button(cut, "Stay and keep editing"));
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".vp-btn-danger")));
        // Choosing to stay closes the prompt, which removes its danger button, and leaves the URI
        // where it was.
        Assert.Equal(here, navigation.Uri);

        var left = new TaskCompletionSource();
        // The subscription comes after the first, cancelled attempt, so only the confirmed second
        // navigation completes this task.
        navigation.LocationChanged += (_, _) => left.TrySetResult();
        navigation.NavigateTo("presentations");
        await Click(cut.WaitForElement(".vp-btn-danger"));
        // Waiting on LocationChanged with a five-second limit lets the confirmed navigation finish
        // before its URI is checked, and the limit stops a missing navigation from hanging the
        // test.
        await left.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.EndsWith("/presentations", navigation.Uri);
    }

    [Fact]
    public async Task TryAgainLoadsTheStoryboardAfterAFailedLoad()
    {
        await Store.Save(Storyboard);
        // The JSON store keeps each storyboard as a file named with its ID in "N" format (32 hex
        // digits, no hyphens) under the data folder's storyboards directory.
        var file = Path.Combine(DataFolder, "storyboards", $"{Storyboard._id:N}.json");
        var saved = File.ReadAllText(file);
        // Overwriting the file with invalid JSON makes the page's load fail. The good text is kept
        // so it can be restored before Try again.
        File.WriteAllText(file, "{ not json");
        // This renders directly rather than through Show, because a failed load never shows the
        // title box that Show waits for.
        var cut = Render<StoryboardPage>(p => p.Add(page => page.ID, Storyboard._id));
        cut.WaitForAssertion(() => Assert.Contains("This storyboard could not be loaded", cut.Markup));

        File.WriteAllText(file, saved);
        await Click(Button(cut, "Try again"));

        // After the file is restored, Try again reloads it and the title box shows the title the
        // harness storyboard was saved with.
        cut.WaitForAssertion(() => Assert.Equal("Acme", cut.Find("#vp-storyboard-title").GetAttribute("value")));
        Assert.DoesNotContain("could not be loaded", cut.Markup);
    }

    [Fact]
    public async Task TheChatPaneSaysChatIsNotSetUp()
    {
        var cut = await Open();

        Assert.Contains(NotSetUpChatContentSource.Text, cut.Find("#vp-pane-panel-chat").TextContent);
    }

    [Fact]
    public async Task TheFootShowsTheRunningTimeAndTheSaveState()
    {
        // Two keyframes of 4 s and 5.5 s give a running time of 9.5 s, shown as "0:09.5": minutes,
        // then two-digit seconds, then the half second.
        Storyboard.Keyframes.Add(new Keyframe { StoryboardID = Storyboard._id, Sequence = 1, DurationSeconds = 4 });
        Storyboard.Keyframes.Add(new Keyframe { StoryboardID = Storyboard._id, Sequence = 2, DurationSeconds = 5.5 });
        var cut = await Open();
        Assert.Equal("Running time 0:09.5", cut.Find("#vp-foot-running-time").TextContent.Trim());
        Assert.StartsWith("Storyboard 2 keyframes", cut.Find("#vp-foot-storyboard").TextContent.Trim());
        // Before any edit the save status is empty.
        Assert.Equal("", cut.Find(".vp-save-status").TextContent.Trim());

        await Type(cut.Find("#vp-storyboard-title"), "Acme Plumbing");
        await Key(cut.Find("#vp-storyboard-title"), "Enter");

        // After Enter commits the title, the status shows a check mark followed by "Saved" and a
        // clock time.
        cut.WaitForAssertion(() => Assert.Equal("✓Saved 09:00", cut.Find(".vp-save-status").TextContent.Trim()));
    }

    [Fact]
    public async Task AnEditMadeElsewhereIsMergedIn()
    {
        var cut = await Open();
        // Stored builds a separate object from the store, so editing and saving it changes the
        // stored storyboard without touching the page's copy.
        var elsewhere = Stored();
        elsewhere.Title = "Acme Plumbing";
        elsewhere.Keyframes.Add(new Keyframe { StoryboardID = Storyboard._id, Sequence = 1, DurationSeconds = 6 });
        await Store.Save(elsewhere);

        // The presentation save is the step after which the page is expected to show the outside
        // edit. WaitForAssertion retries until both the title and the running time reflect it.
        await Service<IPresentationCommands>().Save(new Presentation { Prospect = "Acme", StoryboardID = Storyboard._id });

        cut.WaitForAssertion(() =>
        {
            Assert.Equal("Acme Plumbing", cut.Find("#vp-storyboard-title").GetAttribute("value"));
            // A single 6-second keyframe is shown as "0:06", with no fractional part when the
            // seconds are whole.
            Assert.Equal("Running time 0:06", cut.Find("#vp-foot-running-time").TextContent.Trim());
        });
    }
}
