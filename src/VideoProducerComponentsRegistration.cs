using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Blick;
using TELTATRO.VideoProducerContext.Blick.Defaults;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.VideoProducerContext.Blick;

/// <summary>
/// Alta de los componentes del tablero del guion y su superficie visual (lo llama
/// <see cref="VideoProducerBlick.ConfigureServices"/> al montar el bloque). Los servicios por
/// defecto se registran con TryAdd; un tenant los sustituye registrando los suyos ANTES.
/// </summary>
public static class VideoProducerComponentsRegistration
{
    /// <summary>
    /// With configure, any earlier options are removed and the configured instance wins, so on
    /// repeated calls the last configure applies.
    /// </summary>
    public static IServiceCollection AddVideoProducerComponents(
        this IServiceCollection services, Action<VideoProducerBlickOptions>? configure = null)
    {
        if (configure is not null)
        {
            var opts = new VideoProducerBlickOptions();
            configure(opts);
            services.RemoveAll<VideoProducerBlickOptions>();
            services.AddSingleton(opts);
        }
        // Without configure, empty options (ProjectNoun null) are added only when none are
        // registered, so a host's earlier registration stays.
        services.TryAddSingleton(new VideoProducerBlickOptions());

        // Repositorios del bloque — el anfitrión los sustituye registrando los suyos ANTES
        // del bloque. Cada almacén por defecto atiende a la vez sus consultas y sus comandos.
        services.TryAddSingleton<UnconfiguredStoryboardStore>();
        // Queries and commands resolve the same store singleton. TryAdd works per interface, so a
        // host replacing only one leaves the other on the default store.
        services.TryAddSingleton<IStoryboardQueries>(p => p.GetRequiredService<UnconfiguredStoryboardStore>());
        services.TryAddSingleton<IStoryboardCommands>(p => p.GetRequiredService<UnconfiguredStoryboardStore>());
        services.TryAddSingleton<UnconfiguredPresentationStore>();
        services.TryAddSingleton<IPresentationQueries>(p => p.GetRequiredService<UnconfiguredPresentationStore>());
        services.TryAddSingleton<IPresentationCommands>(p => p.GetRequiredService<UnconfiguredPresentationStore>());
        services.TryAddSingleton<UnconfiguredMediaItemStore>();
        // The four media interfaces share one store instance; replacing the store means
        // registering all four.
        services.TryAddSingleton<IMediaItemQueries>(p => p.GetRequiredService<UnconfiguredMediaItemStore>());
        services.TryAddSingleton<IMediaItemCommands>(p => p.GetRequiredService<UnconfiguredMediaItemStore>());
        services.TryAddSingleton<IMediaTakeCommands>(p => p.GetRequiredService<UnconfiguredMediaItemStore>());
        services.TryAddSingleton<IMediaStyleStampCommands>(p => p.GetRequiredService<UnconfiguredMediaItemStore>());
        services.TryAddSingleton<IPromptFileWriter, UnconfiguredPromptFileWriter>();
        services.TryAddSingleton<IFirstFrameImageWriter, UnconfiguredFirstFrameImageWriter>();
        services.TryAddSingleton<IMediaOverlayReconciler, QuietMediaOverlayReconciler>();
        // The factory runs once, on first resolution, and that logger is reused afterwards.
        services.TryAddSingleton<IErrorLogger>(_ => QuietErrorLogger.Create());
        // A host can register its own TimeProvider first, for example a fixed clock in tests.
        services.TryAddSingleton(TimeProvider.System);

        // Las líneas de prompt del guion. El anfitrión las provee registrando
        // IStoryboardPromptLinesSource ANTES del bloque; por defecto ninguna.
        services.TryAddSingleton<IStoryboardPromptLinesSource, NoStoryboardPromptLines>();
        // El chat de guion. El anfitrión lo provee registrando
        // IStoryboardChatContentSource ANTES del bloque; por defecto ninguno.
        services.TryAddSingleton<IStoryboardChatContentSource, NotSetUpChatContentSource>();
        // La memoria de pestañas y paneles del puesto (Scoped: «por sesión»).
        services.TryAddScoped<IWorkspacePanelMemory, SessionWorkspacePanelMemory>();
        // Una sola ficha de «tomas prometidas» compartida (singleton).
        services.TryAddSingleton<PromisedTakes>();
        // Los planificadores de envío del prompt (Scoped).
        services.TryAddScoped<ImageSendPlanner>();
        services.TryAddScoped<ClipSendPlanner>();
        // Toma de la carta (Scoped, como los planificadores).
        services.TryAddScoped<CardPictureTaker>();
        services.TryAddScoped<VideoProducerScript>();
        services.TryAddScoped<IClipboard, JSClipboard>();

        services.AddFilesComponents();
        return services;
    }
}
