using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// A bUnit context with the host's stand-ins registered as the host registers them, over folders
/// of the test's own, and a storyboard open behind a workspace handle as the workspace opens one:
/// the storyboard saved in the storyboard store, its media read from the media list.
/// </summary>
public abstract class WorkspaceHarness : BunitContext
{
    protected readonly string Root = Directory.CreateTempSubdirectory("vp-ws-").FullName;
    protected readonly FakeTimeProvider Time = new(new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero));
    protected readonly BunitJSModuleInterop Module;

    /// <summary>The paths the workspace was asked to reveal, in order.</summary>
    protected readonly List<string> Revealed = [];

    private Dictionary<Guid, MediaItem> _media = [];

    protected WorkspaceHarness()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Module = JSInterop.SetupModule(VideoProducerScript.ModulePath);
        Module.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<TimeProvider>(Time);
        Services.AddHostStandIns(DataFolder, FilesRoot, null);
        new VideoProducerBlick().ConfigureServices(Services);
        Storyboard = new Storyboard { Title = "Acme", BinFolder = "presentations/p-001" };
    }

    protected string DataFolder => Path.Combine(Root, "data");

    protected string FilesRoot => Path.Combine(Root, "files");

    protected string OutboxFolder => Path.Combine(DataFolder, "outbox");

    /// <summary>The storyboard as the workspace holds it now.</summary>
    protected Storyboard Storyboard { get; private set; }

    protected IReadOnlyDictionary<Guid, MediaItem> Media => _media;

    protected T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Writes a file under the storyboard's bin folder and lists it in the media list.</summary>
    protected async Task<MediaItem> AddFile(string pathInBin, string content = "picture")
    {
        var relative = $"{Storyboard.BinFolder}/{pathInBin}";
        var full = Path.Combine(FilesRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllTextAsync(full, content);
        await Service<IMediaOverlayReconciler>().Reconcile("Storyboard", Storyboard._id, Storyboard.BinFolder);
        await ReloadMedia();
        return (await Service<IMediaItemQueries>().ByRelativePath(relative))!;
    }

    /// <summary>Saves the storyboard as it stands, as the workspace's save loop would.</summary>
    protected async Task Save() => Storyboard = await Service<IStoryboardCommands>().Save(Storyboard);

    private async Task ReloadMedia() =>
        _media = (await Service<IMediaItemQueries>().UnderFolder(Storyboard.BinFolder)).ToDictionary(row => row._id);

    /// <summary>A handle over the open storyboard, as the workspace gives one to its panels.</summary>
    protected StoryboardWorkspaceHandle Handle()
    {
        StoryboardWorkspaceHandle? handle = null;
        handle = new StoryboardWorkspaceHandle(new StoryboardWorkspacePaths(
            Storyboard: () => Storyboard,
            MediaByID: () => _media,
            UpdateKeyframe: async keyframe =>
            {
                await Service<IStoryboardCommands>().SaveKeyframe(keyframe);
                Storyboard = (await Service<TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries.IStoryboardQueries>().ByID(Storyboard._id))!;
            },
            ChangeAndSave: async change =>
            {
                change(Storyboard);
                await Save();
            },
            ShowTab: _ => Task.CompletedTask,
            CanReveal: () => true,
            Reveal: path =>
            {
                Revealed.Add(path);
                return Task.CompletedTask;
            },
            ReloadMedia: ReloadMedia,
            ReadAgain: async () => await ReloadMedia(),
            ShowShot: (_, _, _) => Task.CompletedTask,
            ShowShotForReview: (_, _, _) => Task.CompletedTask,
            ShowCharacter: _ => Task.CompletedTask,
            ShowLocation: _ => Task.CompletedTask,
            ReturnToShowingTab: () => null!,
            WhenLoaded: () => Task.CompletedTask,
            ShowChat: () => { }));
        return handle;
    }

    /// <summary>Renders a component inside the handle's cascade, as the workspace renders its panels.</summary>
    protected IRenderedComponent<TComponent> RenderInWorkspace<TComponent>(
        Action<ComponentParameterCollectionBuilder<TComponent>> parameters) where TComponent : IComponent
    {
        var handle = Handle();
        return Render<TComponent>(builder =>
        {
            builder.AddCascadingValue(handle);
            parameters(builder);
        });
    }

    /// <summary>The sends written to the outbox, as text.</summary>
    protected string[] Outbox() =>
        Directory.Exists(OutboxFolder) ? [.. Directory.GetFiles(OutboxFolder).Select(File.ReadAllText)] : [];

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
