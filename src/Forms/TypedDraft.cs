using TELTATRO.VideoProducerContext.Blick.State;

namespace TELTATRO.VideoProducerContext.Blick.Forms;

/// <summary>
/// Wrapper for typed values that are not persisted until debounced or focus-out.
/// </summary>
public sealed class TypedDraft : IDisposable
{
    private readonly Debouncer _debouncer;

    public TypedDraft(Action<Exception> reportFailure)
    {
        _debouncer = new Debouncer(reportFailure);
    }

    /// <summary>True while the visible text has not been persisted.</summary>
    public bool HasPendingEdit { get; private set; }

    /// <summary>Record that the input changed without committing it.</summary>
    public void MarkPending()
    {
        // Only the flag is set; no save is scheduled. A later Flush with nothing scheduled leaves
        // the flag set until Settle or Discard.
        HasPendingEdit = true;
    }

    /// <summary>Mark the text as unsaved and wait before persisting it.</summary>
    public void Schedule(Func<Task> save)
    {
        HasPendingEdit = true;
        // Each call restarts the delay, and only the last save passed within it runs.
        _debouncer.Debounce(StoryboardSaveLoop.DefaultDelay, save);
    }

    /// <summary>Persist the unsaved edit before the page leaves it.</summary>
    public Task Flush() => _debouncer.Flush();

    /// <summary>Schedule a newly-valid choice, persist pending control text, then flush.</summary>
    public Task FlushSettled(Func<bool> settle, Func<Task> save)
    {
        // settle runs first, so a newly valid choice joins the debounce and the Flush below saves
        // it now rather than after the delay.
        if (settle())
        {
            Schedule(save);
        }

        // This runs whatever is pending, including an earlier Schedule when settle returns false.
        // It does not clear HasPendingEdit.
        return Flush();
    }

    /// <summary>
    /// Clear local text state once it matches the owner again. Call it at the end of OnChanged/OnUpdated
    /// so a pending save that applies just this text does not bring back an older full form.
    /// </summary>
    public void Settle(bool matchesSaved)
    {
        if (matchesSaved)
        {
            // A false argument leaves the flag as it was; Settle never sets it.
            HasPendingEdit = false;
        }
    }

    /// <summary>
    /// Call it from OnUpdated: accept saved text until a pending edit confirms that save returned this
    /// text; after that, copy later failed/missing/accepted saved values in order.
    /// </summary>
    public void Reconcile(bool matchesSaved, Action copyFromSaved)
    {
        // While an edit is still pending and the saved value differs, copyFromSaved is skipped, so
        // a saved value cannot overwrite text still being typed.
        Settle(HasPendingEdit && matchesSaved);

        if (!HasPendingEdit)
        {
            copyFromSaved();
        }
    }

    /// <summary>Clear local text state. Use it only when local text must be discarded.</summary>
    public void Discard()
    {
        // This clears only the flag. A save already scheduled still runs.
        HasPendingEdit = false;
    }

    public void Dispose()
    {
        _debouncer.Dispose();
    }
}
