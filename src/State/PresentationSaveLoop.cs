using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// Saves one presentation as the person changes it, by one save at a time and one after another.
///</summary>
/// <remarks>
/// Every change to the presentation is saved the same way. An edit is saved after the person
/// stops typing, and saves run one at a time. A save made elsewhere is merged into the open
/// copy without a reload. What was changed only outside is taken, and what was changed here is
/// kept. Lists of records are merged record by record.
///</remarks>
public sealed class PresentationSaveLoop : IDisposable
{
    /// <summary>
    /// The delay after the last edit before the presentation is saved.
    /// </summary>
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds( 600 );

    private readonly IPresentationCommands _commands;
    private readonly IErrorLogger _logger;
    private readonly TimeProvider _time;
    private readonly Func<Func<Task>, Task> _dispatch;
    private readonly Debouncer _debouncer;
    /// <summary>
    /// The base for merging outside saves, starting as the presentation was passed in.
    /// </summary>
    private readonly OutsideChangeMerge<Presentation> _onDisk;
    private bool _isDirty;
    /// <summary>
    /// One permit, so saves and outside merges never overlap. It is not reentrant, which is why
    /// FollowOutsideChange releases it before calling CommitNow.
    /// </summary>
    private readonly SemaphoreSlim _queue = new( 1, 1 );

    public PresentationSaveLoop( Presentation presentation, IPresentationCommands commands, IErrorLogger logger,
                                 TimeProvider time, Func<Func<Task>, Task> dispatch )
    {
        this.Presentation = presentation;
        this._commands = commands;
        this._logger = logger;
        this._time = time;
        this._dispatch = dispatch;
        this._onDisk = new OutsideChangeMerge<Presentation>( presentation );

        this._debouncer = new Debouncer( ex => logger.AddToErrorLog( ex, "Could not save a presentation after typing stopped." ) );
    } // PresentationSaveLoop

    public Presentation Presentation { get; }

    public SaveState State { get; private set; }

    public DateTimeOffset? SavedAt { get; private set; }

    public string ErrorText { get; private set; }

    /// <summary>
    /// Raised so the page around the editor can show the new state.
    /// </summary>
    public event Action StateChanged;
    /// <summary>
    /// Raised after a successful save.
    /// </summary>
    public event Action Saved;

    /// <summary>
    /// Called after each change is made to the presentation.
    /// </summary>
    public void Edited( )
    {
        _isDirty = true;
        // The save goes through the dispatcher so it runs on the rendering context, like the edits
        // it reads.
        this._debouncer.Debounce( PresentationSaveLoop.DefaultDelay, ( ) => this._dispatch( SaveIfDirty ) );
    } // Edited

    /// <summary>
    /// Marks the presentation as changed and saves it at once.
    /// </summary>
    /// <remarks>
    /// A save begun a moment earlier will not notice a change made afterwards, so the edit has to be
    /// brought in for it to be saved.
    /// </remarks>
    public async Task CommitNow( )
    {
        _isDirty = true;
        await Flush( );
    } // CommitNow

    /// <summary>
    /// Completes any pending saving work.
    /// </summary>
    /// <remarks>
    /// The queue is paired with the debouncer so the whole flush waits its turn behind a save
    /// already in progress, and so a thing committed a moment ago has finished saving before this returns.
    /// </remarks>
    public async Task Flush( )
    {
        await this._debouncer.Flush( );
        await SaveIfDirty( );
    } // Flush

    /// <summary>
    /// Raised once an outside change is part of the presentation on screen, with the properties that were taken.
    /// </summary>
    public event Action<IReadOnlyList<string>> Reloaded;

    /// <summary>
    /// Follows the repository saving the presentation this copy came from, so a save
    /// made outside is part of the copy in the editor without a reload.
    /// </summary>
    public async Task FollowOutsideChange( Func<Task<Presentation>> readAgain )
    {
        IReadOnlyList<string> taken = [ ];
        await _queue.WaitAsync( );
        try
        {
            // Read under the queue, so a save's snapshot and its Accept calls cannot fall between
            // the read and the merge.
            Presentation onDisk = await readAgain( );
            if ( onDisk != null )
            {
                taken = _onDisk.Merge( this.Presentation, onDisk );
            } // if
        }
        finally
        {
            _queue.Release( );
        } // try/finally

        // Nothing taken means nothing to show and nothing to save.
        if ( taken.Count == 0 )
        {
            return;
        } // if

        Reloaded?.Invoke( taken );
        // Saves the merged copy, so the values the writer kept in a conflict become the stored
        // ones. With no edit of its own waiting nothing was kept, and a save would only stamp the
        // copy anew for every other open copy to follow, and they this one, without end.
        if ( _isDirty )
        {
            await CommitNow( );
        } // if
    } // FollowOutsideChange

    public void Dispose( ) => this._debouncer.Dispose( );

    private async Task SaveIfDirty( )
    {
        await _queue.WaitAsync( );
        try
        {
            if ( !_isDirty )
            {
                return;
            } // if

            // Cleared before the save is awaited, so an edit made during it marks the presentation
            // again and is saved by the next run.
            _isDirty = false;
            this.State = SaveState.Saving;
            try
            {
                // Taken before the await, so edits made during the save are not in it. They still
                // count as local changes at the next merge.
                Dictionary<string, string> sent = OutsideChangeMerge<Presentation>.Snapshot( Presentation );
                Presentation saved = await this._commands.Save( Presentation );

                Presentation.DateUpdated = saved.DateUpdated;
                Presentation.UpdatedBy = saved.UpdatedBy;

                _onDisk.Accept( sent );
                // The save sets these two, and the copy that was sent did not hold them. Without
                // this they would look like local changes, and outside values for them would never
                // be taken.
                _onDisk.Accept( Presentation, "DateUpdated", "UpdatedBy" );

                this.State = SaveState.Saved;
                SavedAt = this._time.GetLocalNow();
                ErrorText = null;
            }
            catch ( Exception exception )
            {
                // A failed save stays dirty, so the next edit or flush tries again.
                _isDirty = true;
                this._logger.AddToErrorLog( exception, "Could not save a presentation." );
                this.State = SaveState.Error;
                ErrorText = exception.Message;
            } // try/catch
        }
        finally
        {
            _queue.Release( );
        } // try/finally

        // Raised after the queue is released, so a handler that saves or flushes does not wait on
        // itself.
        StateChanged?.Invoke( );

        if ( this.State == SaveState.Saved )
        {
            Saved?.Invoke( );
        } // if
    } // SaveIfDirty
} // PresentationSaveLoop
