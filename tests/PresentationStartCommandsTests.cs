/*
 * Drives PresentationStartCommands over the services that AddHostStandIns and the plug-in's
 * ConfigureServices register, in a fresh temporary root for each test. Create is checked three
 * ways: it refuses a blank project folder before storing anything, it trims its details and makes
 * the content folder, and it reports a storyboard failure beside a presentation that is still
 * saved. AddStoryboard is checked for reusing a storyboard already saved under the presentation's
 * bin folder instead of making a second one.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick.Defaults;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>The making of a new presentation, over the host's stand-in stores.</summary>
public sealed class PresentationStartCommandsTests : IDisposable
{
    /// <summary>
    /// A new temporary directory for each test instance keeps every test's data and files apart;
    /// Dispose deletes it with everything under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("vp-start-").FullName;
    private readonly ServiceProvider _services;

    public PresentationStartCommandsTests()
    {
        var services = new ServiceCollection();
        services.AddHostStandIns(Path.Combine(_root, "data"), Path.Combine(_root, "files"), null);
        new VideoProducerBlick().ConfigureServices(services);
        _services = services.BuildServiceProvider();
    }

    private T Service<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// A storyboard commands object can be passed in to replace the registered one, so a failing
    /// store can be injected; project folder commands are given only when asked for, otherwise
    /// null.
    /// </summary>
    private PresentationStartCommands Starter(IStoryboardCommands? storyboards = null, bool withProjectFolders = false) =>
        new(Service<IPresentationCommands>(), Service<IStoryboardQueries>(),
            storyboards ?? Service<IStoryboardCommands>(), Service<IFileCommands>(), Service<IErrorLogger>(),
            withProjectFolders ? Service<IProjectFolderCommands>() : null);

    [Fact]
    public async Task WithProjectFoldersABlankProjectFolderIsRefusedAndNothingIsStored()
    {
        // A project folder of spaces only is refused with ArgumentException, and the empty All
        // afterwards shows that the refusal comes before any save.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            Starter(withProjectFolders: true).Create("Acme", "", null, "  "));

        Assert.Empty(await Service<IPresentationQueries>().All());
    }

    [Fact]
    public async Task TrimsTheDetailsAndMakesTheContentFolder()
    {
        var folder = Path.Combine(_root, "media", "Acme");

        // The spaces padding the prospect, purpose and content root are trimmed before saving, and
        // the trimmed path is the one created on disk.
        var result = await Starter().Create("  Acme  ", " Win it ", $" {folder} ");

        Assert.Equal("Acme", result.Presentation.Prospect);
        Assert.Equal("Win it", result.Presentation.Purpose);
        Assert.Equal(folder, result.Presentation.ContentRootPath);
        Assert.True(Directory.Exists(folder));
        Assert.Null(result.StoryboardError);
    }

    [Fact]
    public async Task AStoryboardThatCannotBeMadeComesBackAsItsErrorBesideTheSavedPresentation()
    {
        // UnconfiguredStoryboardStore makes storyboard creation fail; its message comes back as
        // StoryboardError while the presentation is still stored.
        var result = await Starter(new UnconfiguredStoryboardStore()).Create("Acme", "", null);

        Assert.Equal(UnconfiguredStoryboardStore.NotConfiguredMessage, result.StoryboardError);
        Assert.NotNull(await Service<IPresentationQueries>().ByID(result.Presentation._id));
    }

    [Fact]
    public async Task AddStoryboardUsesTheStoryboardAlreadyKeptForTheBinFolder()
    {
        var result = await Starter(new UnconfiguredStoryboardStore()).Create("Acme", "", null);
        // The storyboard is saved under the bin folder that PresentationBins.Folder derives from
        // the presentation's FolderName, which is the folder AddStoryboard is expected to match.
        var kept = await Service<IStoryboardCommands>().Save(new Storyboard
        {
            Title = "Kept",
            BinFolder = PresentationBins.Folder(result.Presentation.FolderName),
        });

        var presentation = await Starter().AddStoryboard(result.Presentation);

        Assert.Equal(kept._id, presentation.StoryboardID);
        // Single shows that AddStoryboard made no second storyboard.
        Assert.Single(await Service<IStoryboardQueries>().All());
    }

    public void Dispose()
    {
        // The provider is disposed before the root is deleted, and the deletion is recursive.
        _services.Dispose();
        Directory.Delete(_root, true);
    }
}
