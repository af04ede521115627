using TELTATRO.Blicks.Contracts;

namespace TELTATRO.VideoProducerContext.Blick;

/// <summary>
/// VideoProducerContext — Blick (el contrato <see cref="IBlick"/>). Expone: navegación
/// «Presentations» (la ruta del video) y los widgets «StoryboardWorkspace» y «MediaPool».
/// </summary>
public sealed class VideoProducerBlick : IBlick
{
    /// <summary>La ruta del tablero del video.</summary>
    public const string PresentationsRoute = "/presentations";

    public string Name => "VideoProducer";
    public string Group => "TELTATRO";

    /// <summary>La versión, leída del ensamblado.</summary>
    public string Version => BlickAssemblyVersion.Of(GetType().Assembly);

    /// <summary>Da de alta los componentes del tablero.</summary>
    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        => services.AddVideoProducerComponents();

    /// <summary>
    /// The nav entry reads PresentationsRoute, so the link follows any change to that constant.
    /// </summary>
    public IEnumerable<BlickNavItem> GetNavItems() => new[]
    {
        new BlickNavItem("Presentations", PresentationsRoute),
    };

    /// <summary>
    /// Widgets are given as component types, not instances, so whatever builds them needs the
    /// services registered in ConfigureServices.
    /// </summary>
    public IEnumerable<BlickWidget> GetWidgets() => new[]
    {
        new BlickWidget("StoryboardWorkspace", typeof(Workspace.StoryboardWorkspace)),
        new BlickWidget("MediaPool", typeof(Components.Media.MediaPool)),
    };
}
