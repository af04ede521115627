/*
 * Renders PresentationsPage with bUnit over its own data folder and files root and checks its
 * jobs. It lists presentations, refuses and creates new ones, opens, retries and removes project
 * folders, rechecks missing ones on a timer, copies the worksheet and recovers from a failed load.
 * Each test calls Host to register the host's services and the plug-in, then renders and drives
 * the page by element ids. The page's timer runs on a FakeTimeProvider, and its script calls go to
 * a loose JS module. Project folders are written to disk with FolderWith and JsonOf, so the page
 * reads them as real files.
 */
using System.Text.Json;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Pages;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Presentations page's jobs, with the host's stand-ins registered as the host registers them,
/// over a data folder and a files root of the test's own.
/// </summary>
public sealed class PresentationsPageTests : BunitContext
{
    private readonly string _root = Directory.CreateTempSubdirectory("vp-page-").FullName;
    /// <summary>
    /// The FakeTimeProvider is registered as the TimeProvider, so the page's recheck timer fires
    /// only when a test calls Advance.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero));
    private readonly BunitJSModuleInterop _module;

    public PresentationsPageTests()
    {
        // Loose mode makes script calls without a setup return defaults instead of failing. The
        // module gets the same mode, so only copyText needs a setup, and only where a test checks
        // it.
        JSInterop.Mode = JSRuntimeMode.Loose;
        _module = JSInterop.SetupModule(VideoProducerScript.ModulePath);
        _module.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<TimeProvider>(_time);
    }

    private string DataFolder => Path.Combine(_root, "data");

    private string FilesRoot => Path.Combine(_root, "files");

    private string NavigatedTo => Services.GetRequiredService<BunitNavigationManager>().Uri;

    /// <summary>Registers the stand-ins and the plug-in as the host does, with or without a chooser folder.</summary>
    private void Host(string? chooserFolder = null)
    {
        // Host runs inside each test, after any module setup, so a test can choose whether a
        // chooser folder is registered.
        Services.AddHostStandIns(DataFolder, FilesRoot, chooserFolder);
        new VideoProducerBlick().ConfigureServices(Services);
    }

    private T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    private string ProjectFolder(string name) => Path.Combine(_root, "projects", name);

    /// <summary>A project folder on disk holding this text as its presentation.json.</summary>
    private string FolderWith(string name, string presentationJson)
    {
        // The folder is created first so WriteAllText has a directory to write into.
        var path = ProjectFolder(name);
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, ProjectFolderService.FileName), presentationJson);
        return path;
    }

    /// <summary>
    /// Serialises with JsonRecords' options for Presentation, so the folder holds a presentation
    /// written the way the page is expected to read it.
    /// </summary>
    private static string JsonOf(Presentation presentation) =>
        JsonSerializer.Serialize(presentation, JsonRecords<Presentation>.Options);

    [Fact]
    public async Task ShowsTheEmptyStateThenACardLinkingToEachPresentation()
    {
        Host();
        var cut = Render<PresentationsPage>();
        // WaitForAssertion retries until the page has finished loading and shows the empty state.
        cut.WaitForAssertion(() => Assert.Contains("No presentations yet", cut.Markup));

        // The save happens after the page has rendered; the card turning up without a new Render
        // shows the page follows changes in the store.
        var saved = await Service<IPresentationCommands>().Save(new Presentation { Prospect = "Acme Plumbing" });
        cut.WaitForAssertion(() =>
        {
            var link = cut.Find("a.vp-presentation-card");
            // The href is relative, without a leading slash, so it resolves against the app's base
            // address.
            Assert.Equal($"presentations/{saved._id}", link.GetAttribute("href"));
            Assert.Contains("Acme Plumbing", link.TextContent);
        });
    }

    [Fact]
    public void RefusesABlankProspectAndRequiresTheProjectFolder()
    {
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-new-presentation").Click();

        // The first submit has nothing typed, so the prospect is checked before the folder.
        cut.Find("#vp-new-presentation-form").Submit();
        Assert.Contains("Name the prospect first.", cut.Find("#vp-new-presentation-error").TextContent);

        cut.Find("#vp-new-prospect").Input("Acme Plumbing");
        cut.Find("#vp-new-presentation-form").Submit();
        // With a prospect but no folder, the folder rule is reported and the field is marked
        // invalid with aria-invalid.
        Assert.Contains(ProjectFolders.Required, cut.Find("#vp-new-presentation-error").TextContent);
        Assert.Equal("true", cut.Find("#vp-new-project-folder").GetAttribute("aria-invalid"));
    }

    [Fact]
    public void ARefusedCreateShowsItsRefusalAgainAfterTheFolderIsTouched()
    {
        Host();
        // This folder already holds a presentation file, so creating into it is refused.
        var folder = FolderWith("acme", JsonOf(new Presentation { Prospect = "Acme" }));
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-new-presentation").Click();
        cut.Find("#vp-new-prospect").Input("Acme Plumbing");
        cut.Find("#vp-new-project-folder").Input(folder);
        cut.Find("#vp-new-presentation-form").Submit();
        var refusal = cut.WaitForElement("#vp-new-presentation-error").TextContent;
        Assert.Contains("already holds a presentation", refusal);

        // Editing the folder clears the refusal, which is shown again below when the same path is
        // typed back and submitted; the page does not suppress a refusal it has shown before.
        cut.Find("#vp-new-project-folder").Input(folder + "2");
        Assert.Empty(cut.FindAll("#vp-new-presentation-error"));
        cut.Find("#vp-new-project-folder").Input(folder);
        cut.Find("#vp-new-presentation-form").Submit();

        cut.WaitForAssertion(() => Assert.Equal(refusal, cut.Find("#vp-new-presentation-error").TextContent));
    }

    [Fact]
    public async Task CreatesThePresentationWithItsStoryboardAndBinFolderAndOpensIt()
    {
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-new-presentation").Click();
        cut.Find("#vp-new-prospect").Input("Acme Plumbing");
        cut.Find("#vp-new-purpose").Input("Win the boiler contract");
        cut.Find("#vp-new-project-folder").Input(ProjectFolder("acme"));
        cut.Find("#vp-new-presentation-form").Submit();

        // The pattern expects a 36-character Guid with hyphens at the end of the address, so the
        // page has navigated to the new presentation.
        cut.WaitForAssertion(() => Assert.Matches("presentations/[0-9a-f-]{36}$", NavigatedTo));
        var presentation = Assert.Single(await Service<IPresentationQueries>().All());
        Assert.EndsWith($"presentations/{presentation._id}", NavigatedTo);
        Assert.Equal("Win the boiler contract", presentation.Purpose);
        var storyboard = await Service<IStoryboardQueries>().ByID(presentation.StoryboardID);
        Assert.Equal("Acme Plumbing", storyboard?.Title);
        // The bin folder lives under the files root at the path PresentationBins.Folder derives
        // from FolderName, while the presentation file goes into the project folder itself.
        Assert.True(Directory.Exists(Path.Combine(FilesRoot, PresentationBins.Folder(presentation.FolderName))));
        Assert.True(File.Exists(Path.Combine(ProjectFolder("acme"), ProjectFolderService.FileName)));
    }

    [Fact]
    public void ChoosesAFolderWithTheChooser()
    {
        var chosen = ProjectFolder("chosen");
        // Passing a chooser folder registers a chooser that hands back that path when the button
        // is clicked.
        Host(chosen);
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-new-presentation").Click();
        cut.Find("#vp-new-project-folder-choose").Click();

        cut.WaitForAssertion(() => Assert.Equal(chosen, cut.Find("#vp-new-project-folder").GetAttribute("value")));
    }

    [Fact]
    public void WithoutAChooserTheFolderIsTyped()
    {
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-new-presentation").Click();
        // With no chooser registered the choose button is not drawn at all.
        Assert.Empty(cut.FindAll("#vp-new-project-folder-choose"));

        cut.Find("#vp-new-project-folder").Input("/typed/path");
        Assert.Equal("/typed/path", cut.Find("#vp-new-project-folder").GetAttribute("value"));
    }

    [Theory]
    [InlineData("missing", null, "Folder not found: ")]
    [InlineData("empty", "", "No presentation in that folder.")]
    [InlineData("broken", "{ not json", "Could not read this project: ")]
    [InlineData("merged", "<<<<<<< HEAD\n{}\n=======\n{}\n>>>>>>> theirs", ProjectFolders.MergeConflictLine)]
    public void OpeningAFolderThatDoesNotReadSaysWhy(string name, string? presentationJson, string message)
    {
        var path = ProjectFolder(name);
        // A non-empty text is written as the file, an empty text leaves an empty folder, and null
        // leaves no folder, giving the not-found case.
        if (presentationJson is { Length: > 0 })
        {
            FolderWith(name, presentationJson);
        }
        else if (presentationJson is not null)
        {
            Directory.CreateDirectory(path);
        }
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-open-project-folder").Click();
        cut.Find("#vp-open-project-path").Input(path);
        cut.Find("#vp-open-project-form").Submit();

        cut.WaitForAssertion(() => Assert.Contains(message, cut.Find("#vp-project-folder-message").TextContent));
    }

    [Fact]
    public void AFolderOpenedWithConflictMarkersStaysAsACardThatOpensOnTryAgainOnceMerged()
    {
        var presentation = new Presentation { FriendlyID = "P-010", FolderName = "p-010", Prospect = "Elm Dental" };
        // The file holds merge conflict markers, so the folder stays in the list as an unread card
        // instead of opening.
        var path = FolderWith("elm", "<<<<<<< HEAD\n{}\n=======\n{}\n>>>>>>> theirs");
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-open-project-folder").Click();
        cut.Find("#vp-open-project-path").Input(path);
        cut.Find("#vp-open-project-form").Submit();
        cut.WaitForAssertion(() => Assert.Contains(ProjectFolders.MergeConflictLine, cut.Find("#vp-project-folder-0").TextContent));

        // The file is fixed on disk before Try again, so the retry reads it and the folder opens
        // as a presentation card.
        File.WriteAllText(Path.Combine(path, ProjectFolderService.FileName), JsonOf(presentation));
        cut.FindAll("button").Single(button => button.TextContent == "Try again").Click();

        cut.WaitForAssertion(() => Assert.Contains("Elm Dental", cut.Find("a.vp-presentation-card").TextContent));
    }

    [Fact]
    public void OpensAReadableFolderAtItsPresentation()
    {
        var presentation = new Presentation { FriendlyID = "P-007", FolderName = "p-007", Prospect = "Bolt Garage" };
        var path = FolderWith("bolt", JsonOf(presentation));
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement("#vp-open-project-folder").Click();
        cut.Find("#vp-open-project-path").Input(path);
        cut.Find("#vp-open-project-form").Submit();

        cut.WaitForAssertion(() => Assert.EndsWith($"presentations/{presentation._id}", NavigatedTo));
    }

    [Fact]
    public async Task RemovesAProjectFolderAfterTheConfirmAndLeavesItsFiles()
    {
        var presentation = new Presentation { FriendlyID = "P-008", FolderName = "p-008", Prospect = "Crane Hire" };
        var path = FolderWith("crane", JsonOf(presentation));
        Host();
        // The folder is opened through the commands before rendering, so the page starts with it
        // in its list.
        await Service<IProjectFolderCommands>().Open(path);
        var cut = Render<PresentationsPage>();
        // The :N format writes the Guid as 32 hex digits without hyphens, matching how the page
        // builds the remove button's id.
        var removeID = $"#vp-remove-{presentation._id:N}";
        cut.WaitForElement(removeID).Click();
        Assert.Contains(ProjectFolders.RemoveTitle("P-008 Crane Hire"), cut.Markup);

        // Only the confirm dialog's button removes; the first click above just opened the dialog
        // with the folder's friendly id and prospect in its title.
        cut.FindAll("button").Single(button => button.TextContent == "Remove from list").Click();

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(removeID)));
        Assert.Empty(await Service<IProjectFolderQueries>().All());
        // The folder leaves the list, but the presentation file on disk stays where it was.
        Assert.True(File.Exists(Path.Combine(path, ProjectFolderService.FileName)));
    }

    [Fact]
    public async Task AFolderOnAMissingDriveShowsTryAgainAndIsLookedAtOnTheTimer()
    {
        var drive = Path.Combine(_root, "drive");
        var presentation = new Presentation { FriendlyID = "P-009", FolderName = "p-009", Prospect = "Drum School" };
        var path = Path.Combine(drive, "drum");
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, ProjectFolderService.FileName), JsonOf(presentation));
        Host();
        await Service<IProjectFolderCommands>().Open(path);
        // Moving the parent folder away stands for the drive going missing, and Recheck records
        // that before the page renders.
        Directory.Move(drive, drive + "-off");
        await Service<IProjectFolderCommands>().Recheck();

        var cut = Render<PresentationsPage>();
        cut.WaitForAssertion(() => Assert.Contains("Try again", cut.Find("#vp-project-folder-0").TextContent));

        Directory.Move(drive + "-off", drive);
        // Advancing by exactly FolderRecheckInterval fires one timer tick, so the page looks at
        // the folder again and finds it back.
        _time.Advance(PresentationPage.FolderRecheckInterval);
        cut.WaitForAssertion(() =>
        {
            Assert.Empty(cut.FindAll("#vp-project-folder-0"));
            Assert.Contains("Drum School", cut.Find("a.vp-presentation-card").TextContent);
        });
    }

    [Fact]
    public void CopiesTheBlankWorksheetThroughTheScriptModule()
    {
        // The setup matches only a copyText call with exactly the worksheet template, so the
        // Copied label proves the template was the text sent.
        _module.Setup<bool>("copyText", VideoPlannerWorksheet.Template).SetResult(true);
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForElement(".vp-copy-button").Click();

        cut.WaitForAssertion(() => Assert.Contains("Copied", cut.Find(".vp-copy-button").TextContent));
        // A single invocation shows one click copies once.
        Assert.Single(_module.Invocations, invocation => invocation.Identifier == "copyText");
    }

    [Fact]
    public void AFailedLoadShowsTheErrorWithTryAgain()
    {
        var presentations = Path.Combine(DataFolder, "presentations");
        Directory.CreateDirectory(presentations);
        // A broken file named like a stored presentation sits where the presentations are read
        // from, so the first load fails.
        var broken = Path.Combine(presentations, $"{Guid.NewGuid():N}.json");
        File.WriteAllText(broken, "{ not json");
        Host();
        var cut = Render<PresentationsPage>();
        cut.WaitForAssertion(() => Assert.Contains("The presentations could not be loaded", cut.Markup));

        File.Delete(broken);
        // After the broken file is deleted, Try again loads an empty store and the empty state
        // shows.
        cut.FindAll("button").Single(button => button.TextContent == "Try again").Click();
        cut.WaitForAssertion(() => Assert.Contains("No presentations yet", cut.Markup));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Deleting the root runs after the base disposal; an IOException from it is swallowed so
        // teardown cannot fail a test.
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }
}
