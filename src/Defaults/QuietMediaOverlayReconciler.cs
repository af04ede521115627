using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The media overlay reconciler for an application that did not supply one: the metadata is already
/// written, so there is nothing to do and never anything to re-index.
/// </summary>
public sealed class QuietMediaOverlayReconciler : IMediaOverlayReconciler
{
    /// <summary>
    /// Handlers are neither stored nor raised, so subscribing keeps no reference to the subscriber.
    /// </summary>
    public event Action<string, Guid>? Indexed
    {
        add { }
        remove { }
    }

    /// <summary>
    /// The task is already complete with 0, and the token is not read.
    /// </summary>
    public Task<int> Reconcile(string ownerKind, Guid ownerID, string binFolder,
        CancellationToken token = default) => Task.FromResult(0);
}
