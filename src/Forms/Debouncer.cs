/*
 * Runs only the latest of a burst of scheduled actions, once its delay passes without a newer
 * call. Flush runs a still-waiting action at once. A delayed run's failure goes to the reporting
 * callback, while Flush lets the action's exception reach its caller.
 */
namespace TELTATRO.VideoProducerContext.Blick.Forms;

/// <summary>Debounces option-change text and saves to one persisted owner.</summary>
public sealed class Debouncer : IDisposable
{
    private readonly Action<Exception> _reportFailure;

    private CancellationTokenSource? _pending;
    private Func<Task>? _pendingAction;

    public Debouncer(Action<Exception> reportFailure)
    {
        _reportFailure = reportFailure;
    }

    public void Debounce(TimeSpan delay, Func<Task> action)
    {
        CancelPending();
        _pendingAction = action;

        var pending = new CancellationTokenSource();
        _pending = pending;
        _ = RunAfterDelay(delay, action, pending.Token);
    }

    public async Task Flush()
    {
        // Captured before CancelPending clears the field, so the cancelled timer cannot run it as
        // well.
        var pendingAction = _pendingAction;
        CancelPending();

        if (pendingAction is not null)
        {
            await pendingAction();
        }
    }

    public void Dispose() => CancelPending();

    private async Task RunAfterDelay(TimeSpan delay, Func<Task> action, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (token.IsCancellationRequested)
        {
            return;
        }

        // Clears the field only while it still holds this action, so a later Flush finds nothing
        // to repeat.
        if (ReferenceEquals(_pendingAction, action))
        {
            _pendingAction = null;
        }

        try
        {
            await action();
        }
        catch (Exception exception)
        {
            _reportFailure(exception);
        }
    }

    private void CancelPending()
    {
        _pendingAction = null;
        _pending?.Cancel();
        _pending?.Dispose();
        _pending = null;
    }
}
