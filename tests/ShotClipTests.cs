/*
 * These tests check the shot screen's Output Shot section through ShotTab, which draws ShotScreen
 * on the Clip section for the storyboard's single keyframe. OpenClip adds that keyframe, saves the
 * storyboard and builds a StoryboardSaveLoop. It also cascades a StoryboardWorkspaceHandle whose
 * keyframe update and change-and-save paths call the loop, while its other paths are stubs. The
 * screen's OnChanged and OnCommitNow both write the keyframe through the same loop. The tests type
 * into fields and press buttons, then check the composed prompt text, the copy call and the outbox
 * JSON. They also check the prompt file on disk and the stored storyboard, waiting where a save or
 * send finishes after the event.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Output Shot section's jobs, through the shot screen as the workspace opens it: edits and
/// storyboard changes saved through a save loop, sends to the outbox, prompt files to the host's
/// writer. Events are awaited, and saves behind the typing delay waited for.
/// </summary>
public sealed class ShotClipTests : WorkspaceHarness
{
    /// <summary>
    /// Becomes the keyframe's Prompt, so every composed video prompt in these tests begins with it.
    /// </summary>
    private const string Shot = "A crane lifts a beam";

    private StoryboardSaveLoop? _loop;

    public ShotClipTests()
    {
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>
    /// Saves the storyboard with one generated shot and opens its Output Shot section inside a
    /// handle wired as the workspace wires its own, keyframe writes and changes going to a save loop.
    /// </summary>
    private async Task<IRenderedComponent<ShotTab>> OpenClip()
    {
        // One keyframe with Sequence 1, so its prompt file is keyframe-1.txt and ShotTab's
        // Single() call holds.
        Storyboard.Keyframes.Add(new Keyframe { Sequence = 1, SceneNumber = 1, DurationSeconds = 5, Prompt = Shot });
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), null, Time);
        // A single finished task, reused by every stubbed handle path.
        var done = Task.CompletedTask;
        // Only UpdateKeyframe and ChangeAndSave reach the loop. The other positional paths return
        // done, true, null or nothing, so no test depends on them.
        var handle = new StoryboardWorkspaceHandle(new StoryboardWorkspacePaths(() => Storyboard, () => Media,
            UpdateKeyframe: keyframe => _loop.WriteKeyframe(keyframe), ChangeAndSave: change => _loop.ChangeAndSave(change),
            _ => done, () => true, _ => done, () => done, () => done, (_, _, _) => done, (_, _, _) => done, _ => done, _ => done,
            () => null!, () => done, () => { }));
        // Cascades the handle as the workspace does and passes this test as Workspace for the loop
        // and storyboard.
        return Render<ShotTab>(p => p.AddCascadingValue(handle).Add(x => x.Workspace, this));
    }

    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    private static Task Type(IRenderedComponent<ShotTab> cut, string selector, string text) =>
        cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text });

    private static Task Press(IRenderedComponent<ShotTab> cut, string selector) =>
        cut.Find(selector).ClickAsync(new MouseEventArgs());

    private static string Prompt(IRenderedComponent<ShotTab> cut) => cut.Find("#vp-shot-video-prompt").TextContent;

    /// <summary>
    /// Reads the file from FilesRoot, then the storyboard's BinFolder, then "prompts".
    /// </summary>
    private string PromptFile() => File.ReadAllText(Path.Combine(FilesRoot, Storyboard.BinFolder, "prompts", "keyframe-1.txt"));

    [Fact]
    public async Task WritesTheMotionIntoTheVideoPromptThenCopiesAndSendsIt()
    {
        var cut = await OpenClip();

        await Type(cut, "#vp-shot-motion", "The beam swings slowly");

        var prompt = Prompt(cut);
        // The motion gains a full stop, and the 5-second duration gives the Length line. The Avoid
        // line about music appears even though no negative text was set.
        Assert.Equal($"{Shot}\n\nMotion: The beam swings slowly.\nLength: 5 seconds.\n\nAvoid: music of any kind.", prompt);
        // The loop reads the keyframes back from the store once the typing delay has passed.
        cut.WaitForAssertion(() => Assert.Equal("The beam swings slowly", Storyboard.Keyframes.Single().Motion));

        // Selects the copy button inside the clip panel's copy pair, the one tied to the video
        // prompt.
        await Press(cut, "#vp-shot-panel-clip .vp-copy-pair .vp-copy-button");
        await Press(cut, "#" + ShotClip.SendID);

        Assert.Equal(prompt, (string)Module.Invocations["copyText"].Single().Arguments[0]!);
        // The send reaches the outbox after the click returns, so the test waits for it.
        cut.WaitForAssertion(() => Assert.Single(Outbox()));
        var send = JsonDocument.Parse(Outbox().Single()).RootElement;
        Assert.Equal(prompt, send.GetProperty("Prompt").GetString());
        // The send names the keyframe's own _id as its subject.
        Assert.Equal(Storyboard.Keyframes.Single()._id, send.GetProperty("Target").GetProperty("SubjectID").GetGuid());
    }

    [Fact]
    public async Task WritesThePromptFileAndReplacesItOnlyWhenAsked()
    {
        var cut = await OpenClip();
        // Opens the extra controls under #vp-shot-clip-more before the write buttons are used.
        await Press(cut, "#vp-shot-clip-more");

        await Press(cut, "#vp-shot-video-write");
        var first = Prompt(cut);
        Assert.Equal(first, PromptFile());
        // The result names the path with a backslash separator.
        Assert.Equal("Written to prompts\\keyframe-1.txt", cut.Find("#vp-shot-video-write-result").TextContent);

        await Type(cut, "#vp-shot-motion", "The beam swings slowly");
        await Press(cut, "#vp-shot-video-write");
        // A second write does not overwrite the file: it asks first, and the file still holds the
        // first prompt.
        Assert.Equal("Prompt file already exists. Replace it?", cut.Find("#vp-shot-video-write-result").TextContent);
        Assert.Equal(first, PromptFile());

        // Replacing writes the prompt as it now stands, which includes the typed motion.
        await Press(cut, "#vp-shot-video-write-replace");
        Assert.Equal(Prompt(cut), PromptFile());
        Assert.Contains("Motion: The beam swings slowly.", PromptFile());
    }

    [Fact]
    public async Task ChoosesAssistedAndItsDraftCapRefusingACapOutOfRange()
    {
        var cut = await OpenClip();
        // Only Manual and Assisted appear as enabled options.
        Assert.Equal(["Manual", "Assisted"],
            cut.FindAll("#vp-shot-clip-automation-level option:not([disabled])").Select(option => option.TextContent));

        await cut.Find("#vp-shot-clip-automation-level").ChangeAsync(new ChangeEventArgs { Value = "Assisted" });
        await Type(cut, "#vp-shot-clip-max-drafts", "12");
        // 12 is outside 1 to 10, so it is refused and the stored cap stays at 1 until 4 is typed.
        Assert.Equal("Max drafts is a whole number from 1 to 10. 1 is kept.", cut.Find("#vp-shot-clip-max-drafts-error").TextContent);
        await Type(cut, "#vp-shot-clip-max-drafts", "4");

        var saved = (await Saved()).BasePrompt;
        Assert.Equal((AutomationLevel.Assisted, 4), (saved.Level, saved.MaxDrafts));
        // The section marks its chosen level in lowercase on data-automation-level.
        Assert.Equal("assisted", cut.Find(".vp-shot-clip-auto").GetAttribute("data-automation-level"));
        Assert.Empty(cut.FindAll("#vp-shot-clip-max-drafts-error"));
    }

    [Fact]
    public async Task RefusesAnAutopilotWithoutACreditBudgetUntilOneIsTyped()
    {
        // The level is set before OpenClip, so it is saved with the storyboard and the refusal
        // shows on first draw.
        Storyboard.BasePrompt.Level = AutomationLevel.ShotAutopilot;
        var cut = await OpenClip();
        Assert.Equal("Shot autopilot needs a credit budget.", cut.Find("#vp-shot-clip-credit-budget-refusal").TextContent);

        await Type(cut, "#vp-shot-clip-credit-budget", "0");
        // 0 is refused because a budget must be above 0. 50 is accepted and clears the refusal,
        // and with nothing spent all 50 are left.
        Assert.Equal("The credit budget is a whole number of credits above 0, or empty for none. No budget is kept.",
            cut.Find("#vp-shot-clip-credit-budget-error").TextContent);
        await Type(cut, "#vp-shot-clip-credit-budget", "50");

        Assert.Equal(50, (await Saved()).BasePrompt.CreditBudget);
        Assert.Empty(cut.FindAll("#vp-shot-clip-credit-budget-refusal"));
        Assert.Equal("spent 0 · left 50", cut.Find("#vp-shot-clip-credit-spent").TextContent);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the loop before the harness's own teardown.
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>The shot screen as the workspace draws it: the shot read again at each draw, its edits written through the loop.</summary>
    private sealed class ShotTab : ComponentBase
    {
        [Parameter] public ShotClipTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var w = Workspace;
            // A single callback serves both OnChanged and OnCommitNow, so each edit and each
            // commit writes through the loop.
            var write = EventCallback.Factory.Create<Keyframe>(this, keyframe => w._loop!.WriteKeyframe(keyframe));
            builder.OpenComponent<ShotScreen>(0);
            builder.AddComponentParameter(1, nameof(ShotScreen.Storyboard), w.Storyboard);
            // Reads the keyframe again at each draw, so the screen sees it as the loop last left
            // it.
            builder.AddComponentParameter(2, nameof(ShotScreen.Keyframe), w.Storyboard.Keyframes.Single());
            builder.AddComponentParameter(3, nameof(ShotScreen.Media), new ShotMedia(w.Media, null, null, null));
            builder.AddComponentParameter(4, nameof(ShotScreen.Navigation),
                new ShotNavigation(default, default, default, default, default, default, default, default));
            builder.AddComponentParameter(5, nameof(ShotScreen.Section), ShotSection.Clip);
            builder.AddComponentParameter(6, nameof(ShotScreen.OnChanged), write);
            builder.AddComponentParameter(7, nameof(ShotScreen.OnCommitNow), write);
            builder.CloseComponent();
        }
    }
}
