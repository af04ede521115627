/*
 * Tests drive a StoryboardSaveLoop over the harness storyboard and the JSON store, writing either
 * straight to the store or through FailingCommands, which throws an IOException while Fails is
 * set. Each test goes through Loop, so the store holds version 1 before any edit. The test then
 * edits the workspace copy and calls Edited, CommitNow, Flush, FollowOutsideChange or the keyframe
 * calls. Results are read back through Stored. SavedElsewhere writes a second copy from the store,
 * so the loop's next save meets a newer stored version, and Until polls for states the loop
 * reaches on its own timer.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The rules of the workspace's save loop, over the storyboard store stand-in: a save once typing
/// stops, changes saved elsewhere merged in, and a failed save kept until it gets through.
/// </summary>
public sealed class StoryboardSaveLoopTests : WorkspaceHarness
{
    /// <summary>
    /// The quiet time after the last Edited before the loop saves; it is far below the roughly five
    /// seconds Until waits.
    /// </summary>
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(100);

    private JsonStoryboardStore Store => Service<JsonStoryboardStore>();

    /// <summary>
    /// Reads the stored storyboard by id and waits on the query's task synchronously; the result is
    /// compared with the workspace copy, not shared with it.
    /// </summary>
    private Storyboard Stored() => Store.ByID(Storyboard._id).Result!;

    /// <summary>Saves the storyboard and opens a save loop over it, writing through these commands.</summary>
    private async Task<StoryboardSaveLoop> Loop(IStoryboardCommands? commands = null)
    {
        // The store must hold the storyboard before the loop exists, so the first stored version
        // is 1, as the first test asserts.
        await Save();
        // The store is passed a second time apart from the commands argument, so swapping in
        // FailingCommands changes only what goes through that argument; Time is the harness clock
        // that SavedAt is later compared with.
        return new StoryboardSaveLoop(Storyboard, commands ?? Store, Store, Service<IErrorLogger>(), Delay, Time);
    }

    /// <summary>The storyboard as somebody else saves it meanwhile.</summary>
    private async Task SavedElsewhere(Action<Storyboard> change)
    {
        // A separate copy from the store, so the change touches neither the workspace storyboard
        // nor the loop's view of it.
        var elsewhere = Stored();
        change(elsewhere);
        // Saving raises the stored version past the one the loop last wrote, which is what makes
        // the loop's next save or follow see an outside change.
        await Store.Save(elsewhere);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks every 10 ms for at most 500 rounds, about five seconds, then asserts once more,
        // so a timeout fails rather than passing silently.
        for (var wait = 0; wait < 500 && !condition(); wait++)
        {
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    [Fact]
    public async Task SavesOnceWhenTypingHasStoppedForTheDelay()
    {
        var loop = await Loop();
        Storyboard.Title = "Acme P";
        // Two edits in quick succession; the check below shows neither has been written yet.
        loop.Edited();
        Storyboard.Title = "Acme Plumbing";
        loop.Edited();
        Assert.Equal(1, Stored().Version);

        // No call saves here; the loop's own timer must fire after the delay.
        await Until(() => loop.State == SaveState.Saved);

        // One save for both edits: the version goes from 1 to 2 and holds the last title.
        Assert.Equal(("Acme Plumbing", 2), (Stored().Title, Stored().Version));
        Assert.False(loop.HasUnsavedChanges);
        // With nothing pending, Flush writes nothing and the version stays 2.
        await loop.Flush();
        Assert.Equal(2, Stored().Version);
    }

    [Fact]
    public async Task FollowingAnOutsideChangeTakesTheirsKeepsOursAndMergesListsRecordByRecord()
    {
        var lamp = new Prop { Name = "Lamp", Look = "brass" };
        Storyboard.Props.Add(lamp);
        var loop = await Loop();
        Storyboard.Title = "Ours";
        Storyboard.Props[0].Look = "steel";
        // The other side changes the title, the style, the lamp's size, and adds a record of its
        // own.
        await SavedElsewhere(elsewhere =>
        {
            elsewhere.Title = "Theirs";
            elsewhere.BasePrompt.Style = "Ink drawing";
            elsewhere.Props[0].Size = "Hand-sized";
            elsewhere.Props.Add(new Prop { Name = "Kettle" });
        });

        // True means a newer stored copy was found and merged.
        Assert.True(await loop.FollowOutsideChange());

        var stored = Stored();
        // Our title wins where both changed it; their style is kept where only they changed it.
        Assert.Equal(("Ours", "Ink drawing"), (stored.Title, stored.BasePrompt.Style));
        // Lists merge record by record: the lamp keeps our Look and gains their Size, and their
        // added prop arrives with empty fields.
        Assert.Equal([("Lamp", "steel", "Hand-sized"), ("Kettle", "", "")], stored.Props.Select(prop => (prop.Name, prop.Look, prop.Size)));
        // The workspace list is updated to the merged one too, not only the stored copy.
        Assert.Equal(stored.Props.Select(prop => prop.Name), Storyboard.Props.Select(prop => prop.Name));
        // A second follow finds nothing newer and returns false.
        Assert.False(await loop.FollowOutsideChange());
    }

    [Fact]
    public async Task ASaveRefusedBecauseTheStoryboardMovedMergesTheStoredCopyAndSavesAgain()
    {
        var loop = await Loop();
        await SavedElsewhere(elsewhere => elsewhere.Props.Add(new Prop { Name = "Kettle" }));
        Storyboard.Title = "Acme Plumbing";
        Storyboard.CharacterSheets.Add(new CharacterSheet { Name = "Anna" });

        // The first write is refused because the stored version moved; the loop merges the stored
        // copy and writes again, ending Saved.
        await loop.CommitNow();

        Assert.Equal(SaveState.Saved, loop.State);
        var stored = Stored();
        Assert.Equal(("Acme Plumbing", "Kettle", "Anna"), (stored.Title, stored.Props.Single().Name, stored.CharacterSheets.Single().Name));
        // The workspace version now matches the stored one.
        Assert.Equal(stored.Version, Storyboard.Version);
    }

    [Fact]
    public async Task AFailedSaveStaysUnsavedUntilAFlushGetsThrough()
    {
        var commands = new FailingCommands(Store);
        var loop = await Loop(commands);
        var told = 0;
        // Counts state notices; one failed commit gives exactly two.
        loop.StateChanged += () => told++;
        commands.Fails = true;
        Storyboard.Title = "Acme Plumbing";

        await loop.CommitNow();

        // ErrorText carries the exception's message, and the edit stays pending while the stored
        // title is unchanged.
        Assert.Equal((SaveState.Error, FailingCommands.Message), (loop.State, loop.ErrorText));
        Assert.True(loop.HasUnsavedChanges);
        Assert.Equal("Acme", Stored().Title);
        Assert.Equal(2, told);

        commands.Fails = false;
        // With the commands working again, Flush writes the pending title and clears the error.
        await loop.Flush();

        Assert.Equal((SaveState.Saved, (string?)null, "Acme Plumbing"), (loop.State, loop.ErrorText, Stored().Title));
        Assert.Equal(Time.GetLocalNow(), loop.SavedAt);
        Assert.False(loop.HasUnsavedChanges);
    }

    [Fact]
    public async Task AKeyframeThatFailedIsTriedAgainAtTheNextFlush()
    {
        var shot = new Keyframe { StoryboardID = Storyboard._id, Sequence = 1 };
        Storyboard.Keyframes.Add(shot);
        var commands = new FailingCommands(Store);
        var loop = await Loop(commands);
        commands.Fails = true;
        // Copy gives a separate keyframe, so the workspace keyframe changes only through the loop.
        var edited = Storyboard.Keyframes[0].Copy();
        edited.Narration = "Anna opens her eyes.";

        // Both keyframe calls rethrow to the caller; the write stays pending and puts the loop in
        // Error.
        await Assert.ThrowsAsync<IOException>(() => loop.WriteKeyframe(edited));
        await Assert.ThrowsAsync<IOException>(() => loop.RemoveKeyframe(shot._id));
        Assert.True(loop.HasUnsavedChanges);
        Assert.Equal(SaveState.Error, loop.State);

        commands.Fails = false;
        Storyboard.Title = "Acme Plumbing";
        loop.Edited();
        // The title save gets through once Fails is cleared, yet the state stays Error because the
        // failed keyframe write is still pending and only Flush retries it.
        await Until(() => Stored().Title == "Acme Plumbing" && loop.State != SaveState.Saving);
        Assert.Equal((SaveState.Error, FailingCommands.Message), (loop.State, loop.ErrorText));
        await loop.Flush();

        // Both the store and the workspace hold the edited narration, and the single keyframe
        // shows the failed removal did not remove it.
        Assert.Equal("Anna opens her eyes.", Stored().Keyframes.Single().Narration);
        Assert.Equal("Anna opens her eyes.", Storyboard.Keyframes.Single().Narration);
        Assert.Equal(SaveState.Saved, loop.State);
        Assert.False(loop.HasUnsavedChanges);
    }

    [Fact]
    public async Task ARemovalThatCannotBeSavedPutsTheKeyframeBackAndDiscardingDropsWhatFailed()
    {
        Storyboard.Keyframes.Add(new Keyframe { StoryboardID = Storyboard._id, Sequence = 1 });
        var commands = new FailingCommands(Store);
        var loop = await Loop(commands);
        commands.Fails = true;

        // A removal that fails puts the keyframe back and leaves nothing pending.
        await Assert.ThrowsAsync<IOException>(() => loop.RemoveKeyframe(Storyboard.Keyframes[0]._id));
        Assert.Single(Storyboard.Keyframes);
        Assert.False(loop.HasUnsavedChanges);

        Storyboard.Title = "Acme Plumbing";
        await loop.CommitNow();
        // Drops the title that failed to save, so the later Flush writes nothing: the stored title
        // and version 1 are unchanged.
        loop.DiscardUnsavedChanges();
        commands.Fails = false;
        await loop.Flush();

        Assert.False(loop.HasUnsavedChanges);
        Assert.Equal(("Acme", 1), (Stored().Title, Stored().Version));
    }

    /// <summary>The store's commands, each refused while <see cref="Fails"/> is set.</summary>
    private sealed class FailingCommands(IStoryboardCommands store) : IStoryboardCommands
    {
        public const string Message = "The disk is full.";

        public bool Fails { get; set; }

        /// <summary>
        /// The exception is thrown when the method is called, before any task is returned.
        /// </summary>
        public Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default) =>
            Fails ? throw new IOException(Message) : store.Save(storyboard, token);

        public Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default) =>
            Fails ? throw new IOException(Message) : store.SaveKeyframe(keyframe, token);

        public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default) =>
            Fails ? throw new IOException(Message) : store.MoveKeyframe(keyframeID, newIndex, token);

        /// <summary>
        /// Delete forwards even while Fails is set; only the three calls above check it.
        /// </summary>
        public Task Delete(Guid id, CancellationToken token = default) => store.Delete(id, token);
    }
}
