// Registers the stand-ins for the services a host gives the plug-in, before the plug-in's own
// ConfigureServices, so that they win over its unconfigured defaults.
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.FilesContext.Blick;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.Stubs.Services;

/// <summary>The host's registration of its stores, folder services and file browser.</summary>
public static class HostStandIns
{
    /// <summary>Where the host serves the files root, relative to the page.</summary>
    public const string FilesURLPrefix = "files";

    /// <summary>
    /// Stores under <paramref name="dataFolder"/>, files under <paramref name="filesRoot"/>, and a
    /// folder chooser that answers with <paramref name="chooserFolder"/> where one is given.
    /// </summary>
    public static IServiceCollection AddHostStandIns(this IServiceCollection services,
        string dataFolder, string filesRoot, string? chooserFolder)
    {
        services.Configure<HostDataOptions>(options => options.DataFolder = dataFolder);
        services.Configure<FileStoreOptions>(options =>
        {
            options.Root = filesRoot;
            options.URLPrefix = FilesURLPrefix;
        });
        services.Configure<FolderChooserOptions>(options => options.Folder = chooserFolder);

        services.AddSingleton<JsonPresentationStore>();
        services.AddSingleton<IPresentationQueries>(p => p.GetRequiredService<JsonPresentationStore>());
        services.AddSingleton<IPresentationCommands>(p => p.GetRequiredService<JsonPresentationStore>());
        services.AddSingleton<IPresentationChanges>(p => p.GetRequiredService<JsonPresentationStore>());
        services.AddSingleton<JsonStoryboardStore>();
        services.AddSingleton<IStoryboardQueries>(p => p.GetRequiredService<JsonStoryboardStore>());
        services.AddSingleton<IStoryboardCommands>(p => p.GetRequiredService<JsonStoryboardStore>());
        services.AddSingleton<JsonMediaItemStore>();
        services.AddSingleton<IMediaItemQueries>(p => p.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaItemCommands>(p => p.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaTakeCommands>(p => p.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaStyleStampCommands>(p => p.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaOverlayReconciler, FolderMediaReconciler>();
        services.AddSingleton<IFirstFrameImageWriter, FfmpegFirstFrameImageWriter>();
        services.AddSingleton<IPromptFileWriter, FileStorePromptFileWriter>();
        services.AddSingleton<OutboxSender>();
        services.AddSingleton<IImagePromptSender>(p => p.GetRequiredService<OutboxSender>());
        services.AddSingleton<ProjectFolderService>();
        services.AddSingleton<IProjectFolderCommands>(p => p.GetRequiredService<ProjectFolderService>());
        services.AddSingleton<IProjectFolderQueries>(p => p.GetRequiredService<ProjectFolderService>());
        services.AddSingleton<IFolderChooser, SettingFolderChooser>();
        services.AddSingleton<IProjectFileProblemQueries, BinFileProblemReader>();
        services.AddLogging();
        services.AddSingleton<IFileRevealer, LoggingFileRevealer>();
        return services;
    }
}
