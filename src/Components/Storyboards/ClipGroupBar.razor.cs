using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The clip bar: one slot per scene segment, spanning as many columns as the segment has keyframes.
///
/// Each slot shows its scene and seconds; a scene over Runway's ten-second cap is marked, and a scene
/// whose keyframes are not adjacent is marked as split. Every number shown here goes through
/// <see cref="Seconds"/>.
/// </summary>
public class ClipGroupBar : ComponentBase
{
    public const string OverLimitTitle = "Over Runway's ten-second limit; split the scene";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "vp-clip-bar");
        builder.AddAttribute(2, "aria-label", "Clips by scene");

        // The split check, the first-of-scene check and the seconds text each scan Groups, so
        // every slot costs a pass over all segments.
        for (var index = 0; index < Groups.Count; index++)
        {
            var group = Groups[index];
            var hasPrompt = ScenesWithPrompts.Contains(group.SceneNumber);
            var isSplit = ClipBarSegments.IsSplit(Groups, group.SceneNumber);
            // This is true only for the first segment of a scene in bar order, so each scene gets
            // one clip prompt button and its id stays unique on the page.
            var isFirstOfScene = Groups.Take(index).All(earlier => earlier.SceneNumber != group.SceneNumber);
            var isCurrent = group.SceneNumber == CurrentScene;

            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", "vp-clip-slot" + (isSplit ? " is-split" : ""));
            // The CSS variable carries the keyframe count; a segment of three keyframes sets
            // --vp-span: 3.
            builder.AddAttribute(5, "style", $"--vp-span: {group.Keyframes.Count}");

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class",
                "vp-clip-segment" + (group.IsOverLimit ? " over-limit" : "") + (isCurrent ? " is-current" : ""));
            builder.AddAttribute(9, "title", TitleFor(group, isSplit));
            // Blazor leaves out an attribute whose value is null, so only the current scene's
            // slots carry aria-current.
            builder.AddAttribute(10, "aria-current", isCurrent ? "true" : null);
            builder.AddAttribute(11, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSceneClicked.InvokeAsync(group.SceneNumber)));

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "vp-clip-label");

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "vp-clip-scene");
            builder.AddContent(16, "Scene ");
            builder.AddContent(17, group.SceneNumber);
            builder.CloseElement();

            builder.AddMarkupContent(18, " ");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "vp-clip-seconds");
            builder.AddContent(21, ClipBarSegments.SecondsText(Groups, group));
            builder.CloseElement();

            if (isSplit)
            {
                builder.AddMarkupContent(22, "<span class=\"vp-clip-split\" title=\"Scene split\">Scene split</span>");
            }

            if (group.IsOverLimit)
            {
                // The "!" is hidden from screen readers; the visually hidden text after it gives
                // them the warning in words.
                builder.AddMarkupContent(23, "<span class=\"vp-clip-warn\" aria-hidden=\"true\">!</span> ");
                builder.AddMarkupContent(24, "<span class=\"vp-visually-hidden\">, over Runway's ten-second limit</span>");
            }

            builder.CloseElement();
            builder.CloseElement();

            // With no handler attached, the slot holds only the segment button.
            if (OnClipPrompt.HasDelegate && isFirstOfScene)
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "id", ClipPromptButtonID(group.SceneNumber));
                builder.AddAttribute(28, "class",
                    "vp-btn vp-btn-ghost vp-btn-tiny vp-clip-prompt" + (hasPrompt ? " is-set" : ""));
                builder.AddAttribute(29, "aria-label",
                    $"Clip prompt for scene {group.SceneNumber}{(hasPrompt ? ", written" : "")}");
                builder.AddAttribute(30, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClipPrompt.InvokeAsync(group.SceneNumber)));
                builder.AddContent(31, "Clip prompt");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Opens a scene's clip prompt. The button sits on the first segment of each scene and only
    /// appears when a handler is attached.
    ///
    /// <see cref="ScenesWithPrompts"/> drives the written/empty indicator: the scene numbers that
    /// already have a clip prompt.
    /// </summary>
    [Parameter] public EventCallback<int> OnClipPrompt { get; set; }

    /// <summary>
    /// This defaults to an empty set so Contains works when the parent passes nothing; every prompt
    /// button then shows as not written.
    /// </summary>
    [Parameter] public IReadOnlySet<int> ScenesWithPrompts { get; set; } = new HashSet<int>();

    /// <summary>
    /// The scene being worked on, flagged on its bar. Null when no scene is current.
    /// </summary>
    [Parameter] public int? CurrentScene { get; set; }

    /// <summary>
    /// A bar is navigation as well as display: every slot of a scene is a button that reports that
    /// scene's number.
    /// </summary>
    [Parameter] public EventCallback<int> OnSceneClicked { get; set; }

    /// <summary>
    /// The DOM id of a scene's clip prompt button. Stable and predictable — "vp-clip-prompt-" followed
    /// by the scene number — so that tests and anything else driving the bar can locate it. It is the
    /// same id the button itself renders, so the two cannot drift apart.
    /// </summary>
    public static string ClipPromptButtonID(int sceneNumber)
        => "vp-clip-prompt-" + sceneNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A plain over-limit slot shows only the warning, with no seconds. A split slot adds the whole
    /// scene's total, and when over the limit it leads with that total, since the limit applies to
    /// the scene.
    /// </summary>
    private string TitleFor(ClipGroup group, bool isSplit)
    {
        if (!isSplit)
        {
            // Geometry carries the same seconds, but type and a pointer read better than dial-a-ruler.
            return group.IsOverLimit
                ? OverLimitTitle
                : $"{KeyframeCount(group)}, {Seconds.Format(group.TotalSeconds)}";
        }

        // A split slot names both its own seconds and the whole scene's.
        var sceneSeconds = Seconds.Format(ClipBarSegments.SceneSeconds(Groups, group.SceneNumber));

        return group.IsOverLimit
            ? $"Scene {group.SceneNumber} is {sceneSeconds} in all, over Runway's ten-second limit; " +
              $"this part is {Seconds.Format(group.TotalSeconds)}"
            : $"{KeyframeCount(group)}, {ClipBarSegments.SecondsText(Groups, group)}: scene {group.SceneNumber} is split and {sceneSeconds} in all";
    }

    /// <summary>
    /// Exactly one gives "keyframe"; zero or more than one give "keyframes".
    /// </summary>
    private static string KeyframeCount(ClipGroup group)
        => $"{group.Keyframes.Count} {(group.Keyframes.Count == 1 ? "keyframe" : "keyframes")}";

    /// <summary>
    /// The segments to show. An empty collection (not null) so the bar renders with no scenes.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<ClipGroup> Groups { get; set; } = [];
}
