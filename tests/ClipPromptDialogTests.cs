/*
 * Tests the clip prompt dialog with bUnit on the harness storyboard. Open adds keyframes, saves,
 * renders the dialog on the first scene group and collects saved prompts. Each test clicks
 * elements by id, then checks the shown text, a prompt file on disk or the collected prompts.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// A scene's clip prompt dialog, bound to the saved storyboard's scenes and writing through the
/// host's prompt-file writer.
/// </summary>
public sealed class ClipPromptDialogTests : WorkspaceHarness
{
    /// <summary>
    /// Collects each prompt passed to OnSave, in order.
    /// </summary>
    private readonly List<ClipPrompt> _saved = [];

    private async Task<IRenderedComponent<ClipPromptDialog>> Open(params (int Scene, double Seconds)[] keyframes)
    {
        // Sequence comes from the current keyframe count, so keyframes are numbered 1, 2, … in the
        // order given.
        foreach (var (scene, seconds) in keyframes)
            Storyboard.Keyframes.Add(new Keyframe { Sequence = Storyboard.Keyframes.Count + 1, SceneNumber = scene, DurationSeconds = seconds });
        await Save();
        return Render<ClipPromptDialog>(p => p.Add(x => x.Storyboard, Storyboard)
            .Add(x => x.Clip, SceneGroups.Of(Storyboard.Keyframes)[0])
            .Add(x => x.OnSave, prompt => _saved.Add(prompt)).Add(x => x.OnClose, () => { }));
    }

    private static Task Press(IRenderedComponent<ClipPromptDialog> cut, string selector) =>
        cut.Find(selector).ClickAsync(new MouseEventArgs());

    [Fact]
    public async Task AReplaceConfirmedForOneSceneIsAskedAgainWhenTheDialogMovesToAnotherScene()
    {
        var cut = await Open((1, 5), (2, 5));
        // Both scenes start with an existing prompt file, so writing either scene must ask before
        // replacing.
        foreach (var scene in new[] { 1, 2 })
            await Service<IPromptFileWriter>().Write(Storyboard._id, PromptFileNames.ForClip(scene), "old", false);

        await Press(cut, "#clip-compose");
        await Press(cut, "#clip-write");
        await Press(cut, "#clip-replace");
        // Moves the dialog to the second scene group. The replace already confirmed for scene 1
        // must not carry over, so scene 2's file keeps "old".
        cut.Render(p => p.Add(x => x.Clip, SceneGroups.Of(Storyboard.Keyframes)[1]));
        await Press(cut, "#clip-write");

        Assert.Equal("Prompt file already exists. Replace it?", cut.Find("#clip-write-result").TextContent);
        Assert.Equal("old", File.ReadAllText(Path.Combine(FilesRoot, Storyboard.BinFolder, "prompts", "scene-2-clip.txt")));
    }

    [Fact]
    public async Task TheDurationLeftAsFilledFollowsTheKeyframesEvenOffTheHalfSecond()
    {
        // Scene 1 totals 2.2 + 4 = 6.2 seconds, which is not a multiple of 0.5. Saving without
        // editing must store a null duration.
        var cut = await Open((1, 2.2), (1, 4));

        await Press(cut, "#clip-save");

        Assert.Null(Assert.Single(_saved).DurationSeconds);
    }
}
