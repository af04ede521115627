/*
 * Drives the presentation page through bUnit against the harness's services and checks both what
 * is stored and what is shown after each action. Start creates a presentation through
 * PresentationStartCommands and can edit and save its storyboard, and Open renders the page for an
 * id. On, Click, Tab and Type each find an element and fire its event inside a single InvokeAsync
 * call, and Type ends with a blur unless told not to. Tests that need a folder chooser, a
 * revealer, project folders or a navigation query set these up before the page renders, and
 * several tests render two components at once to see one follow the other.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick.Pages;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The presentation page's jobs, through the page as the router opens it, over the host's stand-ins: a presentation
/// made as the presentations list makes one, its storyboard's workspace with the brief, the steps and the next step
/// as tabs. Events are awaited, and saves that follow typing are waited for.
/// </summary>
public sealed class PresentationPageTests : WorkspaceHarness
{
    /// <summary>
    /// Longer wait used only by the two-page merge test, where both pages have to settle.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Folder under the harness root, created by the tests that need a real media folder.
    /// </summary>
    private string MediaFolder => Path.Combine(Root, "media");

    /// <summary>Makes a presentation as the presentations list does, its storyboard set up by <paramref name="board"/>.</summary>
    private async Task<Presentation> Start(Action<Storyboard>? board = null, string? folder = null)
    {
        // Built by hand from the same services the presentations list uses, so the presentation
        // gets its storyboard and bin as a real create would.
        var starter = new PresentationStartCommands(Service<IPresentationCommands>(), Service<IStoryboardQueries>(),
            Service<IStoryboardCommands>(), Service<IFileCommands>(), Service<IErrorLogger>());
        // With no folder given, the page's next step asks for one to be chosen.
        var presentation = (await starter.Create("Acme Plumbing", "Win the boiler contract", folder)).Presentation;
        if (board is not null)
        {
            // The storyboard is read back, changed by the callback and saved again, so the page
            // loads it with the test's shots, characters and places.
            var storyboard = (await Service<IStoryboardQueries>().ByID(presentation.StoryboardID))!;
            board(storyboard);
            await Service<IStoryboardCommands>().Save(storyboard);
        }
        return presentation;
    }

    private IRenderedComponent<PresentationPage> Open(Guid id) => Render<PresentationPage>(page => page.Add(p => p.ID, id));

    private async Task<Presentation> Stored(Guid id) => (await Service<IPresentationQueries>().ByID(id))!;

    /// <summary>
    /// Finds the element and acts on it in one turn of the renderer, so a render the save loop or the workspace's
    /// loading brings in between cannot take its handler away.
    /// </summary>
    private static Task On(IRenderedComponent<PresentationPage> page, string css, Func<IElement, Task> act) =>
        page.InvokeAsync(() => act(page.Find(css)));

    private static Task Click(IRenderedComponent<PresentationPage> page, string css) =>
        On(page, css, element => element.ClickAsync(new MouseEventArgs()));

    private static Task Tab(IRenderedComponent<PresentationPage> page, string key)
    {
        // Tabs appear only once the workspace has loaded, and Find inside Click would throw on a
        // missing tab, so the test waits for it first.
        page.WaitForElement($"#vp-work-tab-{key}");
        return Click(page, $"#vp-work-tab-{key}");
    }

    private static async Task Type(IRenderedComponent<PresentationPage> page, string css, string text, bool leave = true)
    {
        // Input fires as typing does; with leave set to false there is no blur, so the field stays
        // as if the user were still typing.
        await On(page, css, element => element.InputAsync(new ChangeEventArgs { Value = text }));
        if (leave)
        {
            await On(page, css, element => element.BlurAsync(new FocusEventArgs()));
        }
    }

    [Fact]
    public async Task OpensTheCreatedPresentationOnItsNextStepAndGoesToTheBriefFromIt()
    {
        var presentation = await Start();
        var page = Open(presentation._id);

        // A new presentation opens on the next-step tab, whose first task is choosing a folder.
        page.WaitForAssertion(() => Assert.Equal("Choose this presentation's media folder", page.Find("#vp-next-title").TextContent));
        Assert.Equal("P-001 Acme Plumbing", page.Find(".vp-page-title").TextContent);
        // The slice drops the 12-character prefix vp-work-tab- from each tab id, leaving the first
        // three tab keys.
        Assert.Equal(["next", "brief", "steps"], page.FindAll("[id^='vp-work-tab-']").Take(3).Select(tab => tab.Id![12..]));
        Assert.Equal("Next: Write the brief", page.Find("#vp-foot-next-step").TextContent);

        await Click(page, "#vp-next-choose-folder");
        // The choose button on the next step opens the brief, which shows up as the prospect field
        // holding the created prospect.
        page.WaitForAssertion(() => Assert.Equal("Acme Plumbing", page.Find("#vp-brief-prospect").GetAttribute("value")));
    }

    [Fact]
    public async Task EditsTheBriefAndChoosesItsFolderWithTheChooser()
    {
        // The chooser answers with this folder, which is created so the chosen path exists.
        Services.Configure<FolderChooserOptions>(options => options.Folder = MediaFolder);
        Directory.CreateDirectory(MediaFolder);
        var presentation = await Start();
        var page = Open(presentation._id);
        await Tab(page, "brief");

        await Type(page, "#vp-brief-prospect", "Acme Heating");
        await Type(page, "#vp-brief-target", "2:40");
        await Click(page, "#vp-brief-folder-choose");

        var stored = await Stored(presentation._id);
        // A target typed as 2:40 is read as minutes and seconds: 2 × 60 + 40 = 160.
        Assert.Equal(("Acme Heating", 160d, MediaFolder), (stored.Prospect, stored.TargetSeconds, stored.ContentRootPath));
        // The page title follows the stored prospect.
        page.WaitForAssertion(() => Assert.Equal("P-001 Acme Heating", page.Find(".vp-page-title").TextContent));
        Assert.Equal(MediaFolder, page.Find("#vp-brief-folder").GetAttribute("value"));
    }

    [Fact]
    public async Task AddsEditsCompletesAndRemovesStepsWithTheListCardFollowing()
    {
        var presentation = await Start();
        // The list page is rendered alongside so the test can see whether its card follows the
        // edits.
        var list = Render<PresentationsPage>();
        var page = Open(presentation._id);
        await Tab(page, "steps");

        await Click(page, "#vp-steps-add");
        await Type(page, ".vp-step-list li:last-child input[id$='-title']", "Film the boiler");
        await On(page, ".vp-step-list li:first-child .vp-step-check", element => element.ChangeAsync(new ChangeEventArgs { Value = true }));
        await Click(page, ".vp-step-list li:nth-child(2) .vp-btn-delete");
        // The second row's delete opens a confirmation, and its danger button carries out the
        // removal.
        await Click(page, ".vp-btn-danger");

        var steps = (await Stored(presentation._id)).Steps;
        // The brief and script steps are the first two after deleting the second row, so the
        // deleted row lay between them; the added step is last of seven.
        Assert.Equal(["Write the brief", "Write the script"], steps.Take(2).Select(step => step.Title));
        Assert.Equal((7, "Film the boiler"), (steps.Count, steps[^1].Title));
        // Ticking records the harness clock's date as the done date.
        Assert.Equal((true, new DateOnly(2026, 12, 13)), (steps[0].IsDone, steps[0].DoneDate));
        // With the first step done, the next step becomes the first undone one, both on the page
        // and on the list card.
        Assert.Equal("Next: Write the script", page.Find("#vp-steps-next").TextContent);
        list.WaitForAssertion(() => Assert.Equal("Next: Write the script", list.Find(".vp-presentation-card-next").TextContent));
    }

    [Fact]
    public async Task LinksEachDrawnShotToAViewOnTheNextStepTab()
    {
        var kitchen = new Location { Name = "Kitchen", Views = [new() { Name = "Window" }, new() { Name = "Door" }] };
        var shots = new[] { "Anna in the Kitchen", "Anna leaves the Kitchen" }
            .Select((title, index) => new Keyframe { Title = title, Sequence = index + 1 }).ToList();
        Directory.CreateDirectory(MediaFolder);
        var presentation = await Start(board =>
        {
            board.CharacterSheets.Add(new CharacterSheet { Name = "Anna" });
            board.Locations.Add(kitchen);
            board.Keyframes.AddRange(shots);
        }, MediaFolder);
        var page = Open(presentation._id);

        // Neither shot has a place link, so the next step asks about two shots.
        page.WaitForAssertion(() => Assert.Equal("Say who and where 2 drawn shots show", page.Find("#vp-next-title").TextContent));
        foreach (var (shot, view) in shots.Zip(kitchen.Views))
        {
            // The select's value is the view id as text.
            await On(page, $"#vp-next-links-view-{shot._id:N}", element => element.ChangeAsync(new ChangeEventArgs { Value = view._id.ToString() }));
        }
        await Click(page, "#vp-next-links-confirm");

        var saved = (await Service<IStoryboardQueries>().ByID(presentation.StoryboardID))!.Keyframes;
        // Shot 1 gets the first view and shot 2 the second, and each shot also gets the view's
        // place as its location.
        Assert.Equal(kitchen.Views.Select(view => (Guid?)view._id), saved.OrderBy(shot => shot.Sequence).Select(shot => shot.LocationViewID));
        Assert.All(saved, shot => Assert.Equal(kitchen._id, shot.LocationID));
        page.WaitForAssertion(() => Assert.Contains("Done: Say who and where", page.Find("#vp-next-done").TextContent));
    }

    [Fact]
    public async Task ThePromptFileRowOfAnotherPickedStepStartsAfreshAndAsksBeforeReplacing()
    {
        var (anna, ben, kitchen) = (new CharacterSheet { Name = "Anna", Look = "tall" }, new CharacterSheet { Name = "Ben", Look = "short" },
            new Location { Name = "Kitchen" });
        Directory.CreateDirectory(MediaFolder);
        var presentation = await Start(board =>
        {
            board.CharacterSheets.AddRange([anna, ben]);
            board.Locations.Add(kitchen);
            board.Keyframes.Add(new Keyframe { Title = "Both", Sequence = 1, LocationID = kitchen._id, Characters = [new(anna._id), new(ben._id)] });
            board.Keyframes.Add(new Keyframe { Title = "Ben", Sequence = 2, LocationID = kitchen._id, Characters = [new(ben._id)] });
        }, MediaFolder);
        // A prompt file for the second character's sheet is written beforehand, so that
        // character's step must later ask before replacing it.
        await Service<IPromptFileWriter>().Write(presentation.StoryboardID, "character-ben-sheet-take-1.txt", "old", false);
        var page = Open(presentation._id);
        page.WaitForAssertion(() => Assert.Equal("Make the sheet for Anna", page.Find("#vp-next-title").TextContent));

        // On the first character's step, the first write creates the file, the second finds it and
        // asks, and replace confirms.
        await Click(page, "#vp-next-write");
        await Click(page, "#vp-next-write");
        await Click(page, "#vp-next-write-replace");
        Assert.StartsWith("Written to", page.Find("#vp-next-write-result").TextContent);
        // Choosing the item offered after this step moves the page to the second character's
        // sheet.
        await Click(page, ".vp-next-after-item");
        page.WaitForAssertion(() => Assert.Equal("Make the sheet for Ben", page.Find("#vp-next-title").TextContent));

        // The result line starts empty for the new step instead of carrying over the earlier
        // write.
        Assert.Equal("", page.Find("#vp-next-write-result").TextContent);
        await Click(page, "#vp-next-write");
        // The file written before the page opened makes the very first write on this step ask to
        // replace.
        Assert.Equal("Prompt file already exists. Replace it?", page.Find("#vp-next-write-result").TextContent);
    }

    [Fact]
    public async Task NamesTheProjectFilesThatDoNotReadAndOffersToRevealAskAndTryAgain()
    {
        var revealed = new List<string>();
        // The recording revealer takes the place of the host's and collects every relative path it
        // is asked to reveal.
        Services.AddSingleton<IFileRevealer>(new RecordingRevealer(revealed));
        var presentation = await Start();
        var bin = PresentationBins.Folder(presentation.FolderName);
        var file = Path.Combine(FilesRoot, bin, "cards", "shot-1.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Conflict markers make the card file in the presentation's bin fail to read.
        await File.WriteAllTextAsync(file, "<<<<<<< HEAD\n{}\n=======\n{}\n>>>>>>> theirs");
        var page = Open(presentation._id);

        page.WaitForAssertion(() => Assert.Equal("shot-1.json: a git merge left conflict markers in it.",
            page.Find("#vp-file-problems .vp-file-problem span").TextContent));
        await Click(page, "#vp-file-problems-0-reveal");
        // Reveal gets the path relative to the files root, with forward slashes.
        Assert.Equal([$"{bin}/cards/shot-1.json"], revealed);
        await Click(page, "#vp-file-problems-0-ask");
        // Ask brings up the chat panel, so that panel loses its is-inactive class.
        Assert.DoesNotContain("is-inactive", page.Find("#vp-pane-panel-chat").ClassName);

        await File.WriteAllTextAsync(file, "{}");
        // Once the file holds valid JSON, trying again clears the problem list entirely.
        await Click(page, "#vp-file-problems-0-try-again");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("#vp-file-problems")));
    }

    [Fact]
    public async Task MergesAnEditMadeInAnotherPageShowingTheSamePresentationAndBothSettle()
    {
        // The harness clock moves on a second every time it is read, so time-driven steps on both
        // pages go ahead without manual advancing.
        Time.AutoAdvanceAmount = TimeSpan.FromSeconds(1);
        var presentation = await Start();
        var first = Open(presentation._id);
        var second = Open(presentation._id);
        await Tab(first, "brief");
        await Tab(second, "brief");

        // The second page types without leaving the field, so its audience edit is still in
        // progress while the first page saves the prospect.
        await Type(second, "#vp-brief-audience", "Facility managers", leave: false);
        await Type(first, "#vp-brief-prospect", "Acme Heating");

        // Each page must come to show the other page's edit.
        second.WaitForAssertion(() => Assert.Equal("P-001 Acme Heating", second.Find(".vp-page-title").TextContent), Patience);
        first.WaitForAssertion(() => Assert.Equal("Facility managers", first.Find("#vp-brief-audience").GetAttribute("value")), Patience);
        var stored = await Stored(presentation._id);
        Assert.Equal(("Acme Heating", "Facility managers"), (stored.Prospect, stored.Audience));
        // After a pause the stored update time must stay the same, so neither page keeps saving
        // once both have settled.
        await Task.Delay(200);
        Assert.Equal(stored.DateUpdated, (await Stored(presentation._id)).DateUpdated);
    }

    [Fact]
    public async Task ShowsWhyTheStoryboardWasNotMadeAndMakesItOnRequest()
    {
        // Saved directly and without a storyboard, unlike the presentations made with Start.
        var presentation = await Service<IPresentationCommands>().Save(new Presentation { Prospect = "Acme Plumbing" });
        // The error arrives URL-encoded in the query string, and the page shows it decoded.
        Services.GetRequiredService<NavigationManager>().NavigateTo($"presentations/{presentation._id}?storyboardError=Disk%20full");
        var page = Open(presentation._id);

        Assert.Equal("The storyboard could not be made: Disk full", page.WaitForElement("#vp-storyboard-error").TextContent);
        await Click(page, "#vp-add-storyboard");

        // The storyboard tab appearing shows that the storyboard was made, and the new storyboard
        // takes the prospect as its title.
        page.WaitForElement("#vp-work-tab-storyboard");
        var storyboard = await Service<IStoryboardQueries>().ByID((await Stored(presentation._id)).StoryboardID);
        Assert.Equal("Acme Plumbing", storyboard?.Title);
    }

    [Fact]
    public async Task WritesABriefEditBackToAProjectFolderKnownBeforeTheHostStarted()
    {
        var storyboard = await Service<IStoryboardCommands>().Save(new Storyboard { Title = "Bolt Garage", BinFolder = "presentations/p-007" });
        var presentation = new Presentation
        {
            FriendlyID = "P-007", FolderName = "p-007", Prospect = "Bolt Garage", StoryboardID = storyboard._id,
        };
        var folder = Path.Combine(Root, "projects", "bolt");
        var file = Path.Combine(folder, ProjectFolderService.FileName);
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(DataFolder);
        // The presentation exists only as a file in a project folder outside the data folder, and
        // project-folders.json in the data folder lists that folder.
        await File.WriteAllTextAsync(file, System.Text.Json.JsonSerializer.Serialize(presentation, JsonRecords<Presentation>.Options));
        await File.WriteAllTextAsync(Path.Combine(DataFolder, "project-folders.json"), System.Text.Json.JsonSerializer.Serialize(new[] { folder }));
        // As the host starts, before any page lists the folders.
        Service<ProjectFolderService>();
        var page = Open(presentation._id);
        await Tab(page, "brief");

        await Type(page, "#vp-brief-audience", "Van drivers");

        // The brief edit reaches the project folder's own file.
        Assert.Contains("Van drivers", await File.ReadAllTextAsync(file));
    }

    [Fact]
    public void SaysAnUnknownPresentationWasNotFound()
    {
        // A fresh id that matches no stored presentation.
        var page = Open(Guid.NewGuid());

        page.WaitForAssertion(() => Assert.Contains("Presentation not found", page.Markup));
    }

    /// <summary>Records what the workspace asks the host to reveal.</summary>
    private sealed class RecordingRevealer(List<string> revealed) : IFileRevealer
    {
        /// <summary>
        /// Records the path and completes at once, so the reveal button's await returns
        /// immediately.
        /// </summary>
        public Task Reveal(string relativePath)
        {
            revealed.Add(relativePath);
            return Task.CompletedTask;
        }
    }
}
