using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/**
 * <summary>
 *  A labelling strip above the keyframe list. It has one label for each run of consecutive keyframes in a scene, and each label runs as wide as the keyframes it spans. A label names its scene ("1 · Title", or "Scene 1" when the scene has no title). It adds the scene's story line when it has one, and then its seconds. The current scene's label is marked. On hover, a label names its keyframe count and seconds, or how much of the scene it holds when the scene continues elsewhere on the rail.
 * </summary>
 * <param name="Keyframes">The storyboard's keyframes, in order.</param>
 * <param name="Storyboard">The storyboard whose scene records name the labels.</param>
 * <param name="CurrentScene">The scene number currently marked, or null when none is.</param>
 * <param name="OnSceneClicked">Raised with a scene's number when its label is chosen.</param>
 */
public class SceneLabelBar : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<Keyframe> Keyframes { get; set; } = Array.Empty<Keyframe>();
    [Parameter] public Storyboard Storyboard { get; set; } = default!;
    [Parameter] public int? CurrentScene { get; set; }
    [Parameter] public EventCallback<int> OnSceneClicked { get; set; }

    /// <summary>
    /// Recomputed from Keyframes on every read, so each label's seconds and title come from runs
    /// taken at that moment.
    /// </summary>
    private IReadOnlyList<SceneRun> Runs => SceneRuns.Of(Keyframes);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "vp-scene-bar");
        builder.AddAttribute(2, "aria-label", "Scenes");

        foreach (var run in Runs)
        {
            var isCurrent = run.SceneNumber == CurrentScene;
            // Storyboard is not required, so it can be null; each label then falls back to "Scene
            // N" and shows no story line.
            var record = Storyboard is null ? null : SceneRecords.Find(Storyboard, run.SceneNumber);

            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", "vp-scene-slot");
            // The CSS span is the run's keyframe count, so a run of 3 keyframes renders as
            // --vp-span: 3 and its label spans three keyframes.
            builder.AddAttribute(5, "style", $"--vp-span: {run.Keyframes.Count}");

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "vp-scene-label" + (isCurrent ? " is-current" : ""));
            builder.AddAttribute(9, "title", TitleFor(run, record));
            // A null value leaves aria-current off non-current labels rather than rendering it as
            // "false".
            builder.AddAttribute(10, "aria-current", isCurrent ? "true" : null);
            // The foreach variable is fresh on each pass, so each label raises its own run's scene
            // number.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSceneClicked.InvokeAsync(run.SceneNumber)));

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "vp-scene-text");

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "vp-scene-name");
            builder.AddContent(16, NameOf(run.SceneNumber, record));
            builder.CloseElement();

            // A default StoryLine means the scene has none, so no story-line span is rendered.
            if (record is not null && record.StoryLine != default)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "vp-scene-line");
                builder.AddContent(19, StoryLineNames.For(record.StoryLine));
                builder.CloseElement();
            }

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "vp-scene-seconds");
            builder.AddContent(22, SceneRuns.SecondsText(Runs, Keyframes, run));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The title is trimmed: scene 2 titled "  Intro " reads "2 · Intro", and a blank or
    /// whitespace-only title reads "Scene 2".
    /// </summary>
    private static string NameOf(int sceneNumber, Scene? record) =>
        record is not null && string.IsNullOrWhiteSpace(record.Title) == false
            ? $"{sceneNumber} · {record.Title.Trim()}"
            : $"Scene {sceneNumber}";

    private string TitleFor(SceneRun run, Scene? record)
    {
        var name = record is not null ? SceneRecords.Heading(record) : $"Scene {run.SceneNumber}";

        // A scene split into runs of 4s and 6s shows "... continues elsewhere on the rail: 4s here
        // of 10s in all" on each label, formatted by Seconds.Format.
        return SceneRuns.Continues(Runs, run.SceneNumber)
            ? $"{name} continues elsewhere on the rail: {Seconds.Format(run.Seconds)} here of {Seconds.Format(SceneRuns.SceneSeconds(Keyframes, run.SceneNumber))} in all"
            : $"{name}: {run.Keyframes.Count} {(run.Keyframes.Count == 1 ? "keyframe" : "keyframes")}, {Seconds.Format(run.Seconds)}";
    }
}
