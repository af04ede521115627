using System.Collections.Concurrent;
using System.Text.Json;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// Saves one storyboard and the keyframes under it. Nothing leaves the browser until someone
/// has stopped typing: <see cref="Edited" /> starts <see cref="DefaultDelay" />, and after that
/// delay the storyboard is saved in one write that sends the whole record.
/// </summary>
public sealed class StoryboardSaveLoop : IDisposable
{
    /// <summary>How long typing has to stop before a save goes out.</summary>
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(600);

    private readonly Storyboard _storyboard;
    private readonly IStoryboardCommands _commands;
    private readonly IStoryboardQueries _queries;
    private readonly IErrorLogger _logger;
    private readonly TimeProvider _time;
    private readonly TimeSpan _delay;
    private readonly Debouncer _debouncer;

    // The storyboard as last saved or read, to merge outside changes against.
    private readonly OutsideChangeMerge<Storyboard> _onDisk;

    // A save of the storyboard, and a keyframe saved straight away. One at a time.
    private readonly SemaphoreSlim _queue = new(1, 1);

    // Changes to the storyboard that have not been saved since.
    private bool _isDirty;
    private bool _isDisposed;

    // Keyframes that did not go through the last time they were tried. While one is here,
    // a failed save does not turn back into Saved.
    private readonly ConcurrentDictionary<Guid, Keyframe> _failedKeyframes = new();

    public StoryboardSaveLoop(
        Storyboard storyboard,
        IStoryboardCommands commands,
        IStoryboardQueries queries,
        IErrorLogger logger,
        TimeSpan? delay = null,
        TimeProvider? time = null
    )
    {
        _storyboard = storyboard;
        _commands = commands;
        _queries = queries;
        _logger = logger;
        _delay = delay ?? DefaultDelay;
        _time = time ?? TimeProvider.System;
        _onDisk = new OutsideChangeMerge<Storyboard>(storyboard);
        _debouncer = new Debouncer(ex => _logger.AddToErrorLog(ex, "Could not save a storyboard after typing stopped."));
    }

    /// <summary>What a save is doing, or last did.</summary>
    public SaveState State { get; private set; }

    /// <summary>When a save last succeeded, or <see langword="null" /> if none has.</summary>
    public DateTimeOffset? SavedAt { get; private set; }

    /// <summary>What the failed save said, while <see cref="State" /> is an error.</summary>
    public string? ErrorText { get; private set; }

    /// <summary>Whether the page holds changes the record has not had.</summary>
    public bool HasUnsavedChanges => _isDirty || !_failedKeyframes.IsEmpty;

    /// <summary>Forgets unsaved changes and keyframes whose save failed, without saving them.</summary>
    public void DiscardUnsavedChanges()
    {
        // A save still scheduled will find nothing dirty and skip the write.
        _isDirty = false;
        _failedKeyframes.Clear();
    }

    /// <summary>What the save is doing moved, so whatever is showing it can follow.</summary>
    public event Action? StateChanged;

    /// <summary>Marks the storyboard as changed and saves it once typing has stopped for the delay.</summary>
    public void Edited()
    {
        // Edits after disposal are ignored. CommitNow has no such check.
        if (_isDisposed)
            return;
        _isDirty = true;
        _debouncer.Debounce(_delay, SaveIfDirty);
    }

    /// <summary>Saves the storyboard now rather than after the delay.</summary>
    public Task CommitNow()
    {
        // Forces a write even when nothing was edited.
        _isDirty = true;
        return Flush();
    }

    /// <summary>
    /// Saves now, if there are changes, and waits for it and for any scheduled one; then tries
    /// keyframes whose save failed again.
    /// </summary>
    public async Task Flush()
    {
        // Runs any scheduled save first, then saves whatever is still dirty, then retries
        // keyframes.
        await _debouncer.Flush();
        await SaveIfDirty();
        await RetryFailedKeyframes();
    }

    /// <summary>Saves now and waits for the save, and stops.</summary>
    public async Task FlushAndDispose()
    {
        try
        {
            await Flush();
        }
        finally
        {
            Dispose();
        }
    }

    /// <summary>
    /// Saves a keyframe straight away, and waits for the save. Ordered with the storyboard
    /// saves.
    /// </summary>
    public Task WriteKeyframe(Keyframe keyframe) =>
        InQueue(async () =>
        {
            try
            {
                await _commands.SaveKeyframe(keyframe);
                // If the read-back fails, the keyframe lands in the failed ones even though it was
                // written, and a later flush sends it again.
                await ReadKeyframesBack();
                KeyframeSaved(keyframe._id);
            }
            catch (Exception ex)
            {
                // Kept, so the next flush tries it again.
                _failedKeyframes[keyframe._id] = keyframe;
                _logger.AddToErrorLog(ex, "Could not save a keyframe.");
                SetState(SaveState.Error, ex.Message);
                throw;
            }
        });

    /// <summary>
    /// Saves keyframes someone has just added, one after another, and reads the keyframes back.
    /// </summary>
    public Task AddKeyframes(System.Collections.Generic.IReadOnlyList<Keyframe> keyframes) =>
        InQueue(async () =>
        {
            try
            {
                foreach (var keyframe in keyframes)
                    await _commands.SaveKeyframe(keyframe);
            }
            catch (Exception ex)
            {
                _logger.AddToErrorLog(ex, "Could not add keyframes.");
                // Shows which keyframes did land. The write's exception is what is rethrown, not
                // one from the read.
                await TryReadKeyframesBack();
                throw;
            }

            await ReadKeyframesBack();
        });

    /// <summary>
    /// Changes where a keyframe is in the storyboard, and reads the keyframes back.
    /// </summary>
    public Task MoveKeyframe(Guid keyframeID, int newIndex) =>
        InQueue(async () =>
        {
            try
            {
                await _commands.MoveKeyframe(keyframeID, newIndex);
                await ReadKeyframesBack();
            }
            catch (Exception ex)
            {
                _logger.AddToErrorLog(ex, "Could not move a keyframe.");
                // Best effort, so the page follows the record even though the move failed. The
                // move's exception is what is rethrown.
                await TryReadKeyframesBack();
                throw;
            }
        });

    /// <summary>
    /// Takes a keyframe off the storyboard, saves the storyboard and reads the keyframes back.
    /// If that fails, the keyframes are put back as they were.
    /// </summary>
    public Task RemoveKeyframe(Guid keyframeID) =>
        InQueue(async () =>
        {
            // The old list is kept to put back if the save fails. The removal goes out as a
            // whole-storyboard save, not a keyframe command.
            var before = _storyboard.Keyframes;

            // An unknown ID saves nothing.
            if (before.All(keyframe => keyframe._id != keyframeID))
                return;

            _storyboard.Keyframes = before.Where(keyframe => keyframe._id != keyframeID).ToList();
            // So a later retry does not send the removed keyframe again.
            _failedKeyframes.TryRemove(keyframeID, out var failed);

            try
            {
                await SaveStoryboard();
                await ReadKeyframesBack();
            }
            catch (Exception ex)
            {
                _storyboard.Keyframes = before;
                if (failed is not null)
                    _failedKeyframes[keyframeID] = failed;
                _logger.AddToErrorLog(ex, "Could not remove a keyframe.");
                throw;
            }
        });

    /// <summary>
    /// Applies the change to the storyboard and saves it, once no other save is going.
    /// </summary>
    public Task ChangeAndSave(Action<Storyboard> change) =>
        InQueue(async () =>
        {
            change(_storyboard);
            _isDirty = true;
            await SaveUnderQueue();
        });

    /// <summary>
    /// Looks at whether somewhere else has saved the storyboard since the last save of ours, and
    /// if so brings it into the page and saves. Answers whether anything was brought in.
    /// </summary>
    public async Task<bool> FollowOutsideChange()
    {
        if (_isDisposed)
            return false;

        var changed = false;

        await InQueue(async () =>
        {
            var onDisk = await _queries.ByID(_storyboard._id);

            // A missing record, or nothing merged, means no save, and the method answers false.
            if (onDisk is null || _onDisk.Merge(_storyboard, onDisk).Count == 0)
                return;

            changed = true;

            _isDirty = true;
            await SaveUnderQueue();
        });

        return changed;
    }

    /// <summary>Stops a save that is waiting for typing to stop.</summary>
    public void Dispose()
    {
        _isDisposed = true;
        _debouncer.Dispose();
    }

    /// <summary>
    /// _queue is not re-entrant. Work run here must not call InQueue or SaveIfDirty, or it waits
    /// for itself; it uses SaveUnderQueue instead.
    /// </summary>
    private async Task InQueue(Func<Task> work)
    {
        await _queue.WaitAsync();

        try
        {
            await work();
        }
        finally
        {
            _queue.Release();
        }
    }

    // The failed keyframes, tried again one at a time.
    private async Task RetryFailedKeyframes()
    {
        if (_failedKeyframes.IsEmpty)
            return;

        await InQueue(async () =>
        {
            // Copied, so each failed keyframe is tried once even as successes are removed.
            // Failures are not thrown, so Flush still completes.
            foreach (var keyframe in _failedKeyframes.Values.ToList())
            {
                try
                {
                    await _commands.SaveKeyframe(keyframe);
                    await ReadKeyframesBack();
                    KeyframeSaved(keyframe._id);
                }
                catch (Exception ex)
                {
                    _logger.AddToErrorLog(ex, "Could not save a keyframe.");
                    SetState(SaveState.Error, ex.Message);
                }
            }
        });
    }

    // Takes a keyframe off the failed ones, and clears the error once nothing is left unsaved.
    private void KeyframeSaved(Guid keyframeID)
    {
        if (!_failedKeyframes.TryRemove(keyframeID, out _))
            return;

        // Turns back to Saved only from Error, and only once nothing at all is unsaved.
        if (_failedKeyframes.IsEmpty && !_isDirty && State == SaveState.Error)
            SetState(SaveState.Saved, null);
    }

    // The periodic save, joining whatever else is in the line behind it.
    private async Task SaveIfDirty()
    {
        await _queue.WaitAsync();

        try
        {
            await SaveUnderQueue();
        }
        finally
        {
            _queue.Release();
        }
    }

    /// <summary>
    /// The caller must hold _queue. A failure is logged and left as Error with the flag set, not
    /// thrown.
    /// </summary>
    private async Task SaveUnderQueue()
    {
        if (!_isDirty)
            return;

        // Cleared before the write, so an edit made while it is out sets the flag again and is not
        // lost.
        _isDirty = false;
        var errorText = ErrorText;
        SetState(SaveState.Saving);

        try
        {
            await SaveStoryboardStamps();
            StoryboardSaved(errorText);
        }
        catch (Exception ex)
        {
            // Still to save.
            _isDirty = true;

            _logger.AddToErrorLog(ex, "Could not save a storyboard.");
            SetState(SaveState.Error, ex.Message);
        }
    }

    // The storyboard went through: Saved, unless a keyframe is still failing, when its error stays.
    private void StoryboardSaved(string? keyframeError)
    {
        if (_failedKeyframes.IsEmpty)
            SetState(SaveState.Saved);
        else
            SetState(SaveState.Error, keyframeError);
    }

    // The explicit save: a save that fails keeps the changes unsaved and passes the failure on.
    private async Task SaveStoryboard()
    {
        var wasDirty = _isDirty;

        _isDirty = false;
        var errorText = ErrorText;
        SetState(SaveState.Saving);

        try
        {
            await SaveStoryboardStamps();
            StoryboardSaved(errorText);
        }
        catch (Exception ex)
        {
            // Keeps a change flagged during the write and restores earlier dirt. A remove that
            // started clean stays clean, because its keyframes are put back.
            _isDirty = wasDirty || _isDirty;
            SetState(SaveState.Error, ex.Message);
            throw;
        }
    }

    // Sends the whole record, and takes the stamps and versions the save answered. If reading the record back
    // afterwards brings in changes from somewhere else, the storyboard is sent once more.
    private async Task SaveStoryboardStamps()
    {
        // At most two writes. A second goes out only when the read after the first merged in
        // changes from somewhere else. Anything merged by the read after the second write stays in
        // the page and is not sent here.
        for (var save = 1; save <= 2; save++)
        {
            var (storyboard, sent) = await SaveFollowingAStaleRefusal();

            _storyboard.DateUpdated = storyboard.DateUpdated;
            _storyboard.UpdatedBy = storyboard.UpdatedBy;
            _storyboard.Version = storyboard.Version;

            // The versions go into the sent copy too, so the baseline and the page agree on them
            // and a later merge does not read them as an outside change.
            TakeCardVersions(storyboard, sent);
            // The baseline becomes the copy as sent, not the page, so whatever was typed while the
            // write was out still differs from it and counts as ours. The answered stamps are then
            // taken from the page, which already holds them.
            _onDisk.Accept(sent);
            _onDisk.Accept(_storyboard, nameof(_storyboard.DateUpdated), nameof(_storyboard.UpdatedBy), nameof(_storyboard.Version));

            if (!await TookWhatTheSaveMerged())
                return;
        }
    }

    // Puts the keyframe versions the save answered into the page and into what was sent.
    private void TakeCardVersions(Storyboard saved, Dictionary<string, string> sent)
    {
        var versions = new Dictionary<Guid, int>();

        foreach (var keyframe in saved.Keyframes)
            versions[keyframe._id] = keyframe.Version;

        foreach (var keyframe in _storyboard.Keyframes)
            if (versions.TryGetValue(keyframe._id, out var number))
                keyframe.Version = number;

        // A JSON null gives an empty list.
        var sentKeyframes = JsonSerializer.Deserialize<List<Keyframe>>(sent["Keyframes"]) ?? [];

        foreach (var keyframe in sentKeyframes)
            if (versions.TryGetValue(keyframe._id, out var number))
                keyframe.Version = number;

        sent["Keyframes"] = JsonSerializer.Serialize(sentKeyframes);
    }

    // The write, and — when it is refused because the record moved beneath it — the stored copy merged in and
    // the write again. A second refusal is passed on.
    private async Task<(Storyboard Stamps, Dictionary<string, string> Sent)> SaveFollowingAStaleRefusal()
    {
        try
        {
            // A refusal means the record moved since our version. The stored copy is merged in and
            // its version taken, then the write is tried once more.
            return await Send();
        }
        catch (StoryboardChangedException)
        {
            await TakeTheStoredCopy();
        }

        try
        {
            return await Send();
        }
        catch (StoryboardChangedException)
        {
            // The re-read is best effort, so the page still holds the stored version after the
            // second refusal. The refusal, not a failed read, is what the caller sees.
            await TryTakeTheStoredCopy();
            throw;
        }
    }

    private async Task TryTakeTheStoredCopy()
    {
        try
        {
            await TakeTheStoredCopy();
        }
        catch (Exception ex)
        {
            _logger.AddToErrorLog(ex, "Could not re-read a storyboard after a refused save.");
        }
    }

    private async Task<(Storyboard Stamps, Dictionary<string, string> Sent)> Send()
    {
        // What is kept is the copy as it was when it was sent, not whatever was typed while it was out.
        var snapshot = OutsideChangeMerge<Storyboard>.Snapshot(_storyboard);
        var stamps = await _commands.Save(_storyboard);

        return (stamps, snapshot);
    }

    private async Task TakeTheStoredCopy()
    {
        var onDisk = await _queries.ByID(_storyboard._id);

        if (onDisk is null)
            return;

        _onDisk.Merge(_storyboard, onDisk);
        // Takes the stored version so the next write is not refused again for the same one.
        _storyboard.Version = onDisk.Version;
    }

    // A read after a save: answers whether it brought in anything from somewhere else.
    private async Task<bool> TookWhatTheSaveMerged()
    {
        try
        {
            var onDisk = await _queries.ByID(_storyboard._id);

            return onDisk is not null && _onDisk.Merge(_storyboard, onDisk).Count > 0;
        }
        catch (Exception ex)
        {
            _logger.AddToErrorLog(ex, "Could not re-read a storyboard after a save.");
            return false;
        }
    }

    // Takes the keyframes and the version the record holds.
    private async Task ReadKeyframesBack()
    {
        var onDisk = await _queries.ByID(_storyboard._id);

        if (onDisk is null)
            return;

        _storyboard.Keyframes = onDisk.Keyframes;
        _storyboard.Version = onDisk.Version;
        // Only the keyframes and version join the baseline. Other fields keep their earlier
        // baseline values.
        _onDisk.Accept(onDisk, nameof(onDisk.Keyframes), nameof(onDisk.Version));
    }

    private async Task TryReadKeyframesBack()
    {
        try
        {
            await ReadKeyframesBack();
        }
        catch (Exception ex)
        {
            _logger.AddToErrorLog(ex, "Could not re-read a storyboard after a failed write.");
        }
    }

    private void SetState(SaveState state, string? errorText = null)
    {
        State = state;
        ErrorText = errorText;

        if (state is SaveState.Saved)
            SavedAt = _time.GetLocalNow();

        // State is still updated after disposal, but no one is told.
        if (!_isDisposed)
            StateChanged?.Invoke();
    }
}
