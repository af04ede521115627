using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// A connector between the presentation repository and the open app.
/// </summary>
public sealed class PresentationChangeFollower : IDisposable
{
    private readonly IPresentationChanges _changes;
    private readonly Func<Func<Task>, Task> _dispatch;
    private readonly Func<Presentation, Task> _onSaved;
    private readonly Func<Guid, Task> _onDeleted;
    private readonly IErrorLogger _logger;
    private bool _isDisposed;

    public PresentationChangeFollower( IServiceProvider provider, Func<Func<Task>, Task> dispatch,
                                       Func<Presentation, Task> onSaved, Func<Guid, Task> onDeleted, IErrorLogger logger )
    {
        // The change service is optional. Without it nothing is followed, and Dispose has nothing
        // to unhook.
        _changes = provider.GetService( typeof( IPresentationChanges ) ) as IPresentationChanges;
        _dispatch = dispatch;
        _onSaved = onSaved;
        _onDeleted = onDeleted;
        _logger = logger;

        if ( _changes == null )
        {
            return;
        } // if

        // The service holds these handlers, and this follower through them, until Dispose removes
        // them.
        _changes.Saved += OnSaved;
        _changes.Deleted += OnDeleted;
    } // PresentationChangeFollower

    public void Dispose( )
    {
        _isDisposed = true;
        if ( _changes == null )
        {
            return;
        } // if

        _changes.Saved -= OnSaved;
        _changes.Deleted -= OnDeleted;
    } // Dispose

    /// <summary>
    /// The task from Run is not awaited here, so its failures are caught and logged inside Run.
    /// </summary>
    private void OnSaved( Presentation presentation ) => Run( ( ) => _onSaved( presentation ) );

    private void OnDeleted( Guid presentationID )
    {
        if ( _onDeleted != null )
        {
            Run( ( ) => _onDeleted( presentationID ) );
        } // if
    } // OnDeleted

    /// <summary>
    /// Runs the work for a repository event on the rendering context.
    /// </summary>
    /// <remarks>
    /// The repository commits its change before raising the event, so a failure here only affects
    /// showing the change; it is logged, as nothing waits on it. Work arriving after the follower
    /// is disposed is skipped, and a disposed object met while the follower closes is ignored.
    /// </remarks>
    private async Task Run( Func<Task> work )
    {
        if ( _isDisposed )
        {
            return;
        } // if

        try
        {
            await _dispatch( async ( ) =>
                             {
                                 // Checked again on the rendering context, since the follower may
                                 // be disposed while the work waits to be dispatched.
                                 if ( _isDisposed )
                                 {
                                     return;
                                 } // if

                                 await work( );
                             } );
        }
        catch ( ObjectDisposedException )
        {
        } // try/catch
        catch ( Exception exception )
        {
            _logger.AddToErrorLog( exception, "Could not show a presentation change." );
        } // try/catch
    } // Run
} // PresentationChangeFollower
