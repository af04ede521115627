/*
 * These tests check the Script tab by drawing the script editor inside a small ScriptTab component
 * that stands in for the workspace. Each test adds shots to the harness's Storyboard and then
 * calls OpenScriptTab. That method saves the storyboard, builds a StoryboardSaveLoop over it and
 * renders the tab. Every keyframe the editor reports through OnUpdate is written through that
 * loop, and a thrown write leaves its message in _callout. The tests then type, leave fields or
 * press buttons. They read results from three places: the stored storyboard through Saved, the
 * arguments of each "copyText" module call through Copied, and the rendered markup.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Script tab's jobs, through the script editor as the workspace draws it: over a storyboard
/// open in a save loop, each row's narration written to its card through the loop as the
/// workspace's keyframe update does, inside the workspace's handle, copies going to the clipboard.
/// </summary>
public sealed class ScriptEditorTests : WorkspaceHarness
{
    /// <summary>
    /// Built by OpenScriptTab and used by ScriptTab's update callback. It stays null until a tab is
    /// opened, which is why Dispose checks it.
    /// </summary>
    private StoryboardSaveLoop? _loop;

    /// <summary>What the workspace's callout shows after a keyframe write failed; null while none did.</summary>
    private string? _callout;

    public ScriptEditorTests()
    {
        // Makes every "copyText" module call answer true, so the copy buttons' awaited calls
        // finish in any test.
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>Saves the storyboard as it stands and opens the Script tab over it in a save loop.</summary>
    private async Task<IRenderedComponent<ScriptTab>> OpenScriptTab()
    {
        // Saves first so the storyboard is in the store before the loop is built over it and
        // before Saved reads it back.
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), null, Time);
        // Passes this test as Workspace, so ScriptTab reads the same Storyboard, _loop and
        // _callout fields the test checks.
        return RenderInWorkspace<ScriptTab>(p => p.Add(x => x.Workspace, this));
    }

    /// <summary>
    /// The null-forgiving read assumes OpenScriptTab has already saved the storyboard under this
    /// _id.
    /// </summary>
    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    /// <summary>
    /// Adds the shot only to the in-memory storyboard, so shots must be added before OpenScriptTab
    /// to be part of the first save. Sequence is the count plus one, so shots are numbered 1, 2, 3
    /// in the order they are added.
    /// </summary>
    private Keyframe AddShot(int sceneNumber, double seconds, string narration = "", string title = "")
    {
        var shot = new Keyframe
        {
            Sequence = Storyboard.Keyframes.Count + 1,
            SceneNumber = sceneNumber,
            DurationSeconds = seconds,
            Narration = narration,
            Title = title,
        };
        Storyboard.Keyframes.Add(shot);
        return shot;
    }

    /// <summary>
    /// Builds the id selector from ScriptRow.TextAreaIDOf, so the tests follow whatever ids the
    /// editor gives its rows.
    /// </summary>
    private static string Row(Keyframe shot) => "#" + ScriptRow.TextAreaIDOf(shot);

    private static Task Press(IRenderedComponent<ScriptTab> cut, string selector) =>
        cut.Find(selector).ClickAsync(new MouseEventArgs());

    /// <summary>
    /// Returns the first argument of each copyText call, in the order the calls were made.
    /// </summary>
    private string[] Copied() => [.. Module.Invocations["copyText"].Select(call => (string)call.Arguments[0]!)];

    [Fact]
    public async Task WritesEachShotsNarrationAndTheShotTakesItsTitleFromIt()
    {
        Storyboard.Scenes.Add(new Scene { Number = 1, Title = "Morning" });
        var first = AddShot(1, 4, title: "Wake up");
        var second = AddShot(2, 3.5);
        var cut = await OpenScriptTab();
        // Scene 2 has no Scene entry, so its heading carries no title.
        Assert.Equal(["Scene 1 · Morning", "Scene 2"], cut.FindAll(".vp-script-scene-title").Select(heading => heading.TextContent));
        // Shot 2 starts after shot 1's 4 seconds, hence 0:04.
        Assert.Equal("Shot 2 · 0:04", cut.Find($"label[for={ScriptRow.TextAreaIDOf(second)}]").TextContent);

        await cut.Find(Row(first)).InputAsync(new ChangeEventArgs { Value = "Anna opens her eyes." });
        await cut.Find(Row(first)).BlurAsync(new FocusEventArgs());
        await cut.Find(Row(second)).InputAsync(new ChangeEventArgs { Value = "The chart goes flat. Nobody speaks." });
        await cut.Find(Row(second)).BlurAsync(new FocusEventArgs());

        var saved = (await Saved()).Keyframes;
        // Shot 1 keeps the title it already had. Shot 2 had none, so it takes the first sentence
        // of its narration without the full stop.
        Assert.Equal(
            [("Anna opens her eyes.", "Wake up"), ("The chart goes flat. Nobody speaks.", "The chart goes flat")],
            saved.Select(shot => (shot.Narration, shot.Title)));
        Assert.Equal("Shot 2 · 0:04 · The chart goes flat", cut.Find($"label[for={ScriptRow.TextAreaIDOf(second)}]").TextContent);
        Assert.Equal("The chart goes flat. Nobody speaks.", cut.Find(Row(second)).GetAttribute("value"));
        // The callout stays null only if no keyframe write threw.
        Assert.Null(_callout);
    }

    [Fact]
    public async Task ReadsTheCombinedScriptUnderItsStartTimesWithWhatWasJustTyped()
    {
        // Lengths are 4, 2, 3 and 5 seconds, and only the first and last shots carry narration at
        // the start.
        AddShot(1, 4, "Anna opens her eyes.");
        var typed = AddShot(1, 2);
        AddShot(2, 3);
        AddShot(2, 5, "The chart goes flat.");
        var cut = await OpenScriptTab();

        // The text is typed with padding and never left. The combined view shows it trimmed, while
        // the store keeps it exactly as typed.
        await cut.Find(Row(typed)).InputAsync(new ChangeEventArgs { Value = "  She reaches for the phone. " });
        await Press(cut, "#vp-script-view-tab-combined");

        Assert.Equal("true", cut.Find("#vp-script-view-tab-combined").GetAttribute("aria-selected"));
        // Scene 1's narrations are joined with one space under 0:00. Scene 2's block is timed at
        // its first narrated shot, which starts at 4 + 2 + 3 = 9 seconds, not at the silent shot
        // that begins the scene at 0:06.
        Assert.Equal("0:00\nAnna opens her eyes. She reaches for the phone.\n\n0:09\nThe chart goes flat.",
            cut.Find("#vp-script-combined").GetAttribute("value"));
        Assert.NotNull(cut.Find("#vp-script-combined").GetAttribute("readonly"));
        Assert.Equal("  She reaches for the phone. ", (await Saved()).Keyframes[1].Narration);
    }

    [Fact]
    public async Task CopiesTheScriptAndTheCombinedScript()
    {
        Storyboard.Scenes.Add(new Scene { Number = 1, Title = "Morning" });
        var shot = AddShot(1, 4, title: "Wake up");
        // Cue in and overlay text appear in the copied script around the narration, as the
        // expected text below shows.
        shot.CueIn = "first beat";
        shot.Overlay = "7:00 AM";
        AddShot(2, 3, "The chart goes flat.");
        var cut = await OpenScriptTab();

        await cut.Find(Row(shot)).InputAsync(new ChangeEventArgs { Value = "Anna opens her eyes." });
        await Press(cut, "button[aria-label='Copy script']");
        await Press(cut, "#vp-script-view-tab-combined");
        await Press(cut, "button[aria-label='Copy combined script']");

        // The first copy is the full script: scene headings, shot labels, a Cue in line before the
        // narration and an Overlay line after it. The second copy is the combined script, in which
        // shot 2 starts at 0:04.
        Assert.Equal(
            [
                "Scene 1 · Morning\n\nShot 1 · 0:00 · Wake up\nCue in: first beat\nAnna opens her eyes.\nOverlay: 7:00 AM\n\n" +
                "Scene 2\n\nShot 2 · 0:04\nThe chart goes flat.",
                "0:00\nAnna opens her eyes.\n\n0:04\nThe chart goes flat.",
            ],
            Copied());
        Assert.Contains("Copied", cut.Find("button[aria-label='Copy combined script']").TextContent);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the loop before the harness tears down the services it was built with.
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The Script tab as the workspace draws it: the script editor over the open storyboard, with
    /// the planned length, each edited card written through the save loop as the workspace's
    /// keyframe update writes it, a failure going to the callout. The tab draws again after each
    /// update, as the workspace does.
    /// </summary>
    private sealed class ScriptTab : ComponentBase
    {
        [Parameter] public ScriptEditorTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var w = Workspace;
            builder.OpenComponent<ScriptEditor>(0);
            builder.AddComponentParameter(1, nameof(ScriptEditor.Storyboard), w.Storyboard);
            builder.AddComponentParameter(2, nameof(ScriptEditor.TargetSeconds), 30.0);
            // Reports the planned length as a fixed 30 seconds. Each edited keyframe goes to the
            // loop, as the workspace's keyframe update writes it.
            builder.AddComponentParameter(3, nameof(ScriptEditor.OnUpdate), EventCallback.Factory.Create<Keyframe>(this, async keyframe =>
            {
                // Clears the callout before each write, so it only ever reflects the most recent
                // one.
                w._callout = null;
                try
                {
                    await w._loop!.WriteKeyframe(keyframe);
                }
                catch (Exception exception)
                {
                    w._callout = "Could not save the keyframe: " + exception.Message;
                }
            }));
            builder.CloseComponent();
        }
    }
}
