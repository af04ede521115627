using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// The calm "this screen has nothing in it" surface: a title, a clarifying
/// paragraph, and named actions.
///
/// Copy is operational. Actions restore one safe step exactly when such a
/// step exists and are never named "OK" — the intent is the verb.
///
/// The visible title is an &lt;h2&gt; by default; a caller may lower the rank
/// to h3 when the surrounding document already owns the visible title.
///
/// Example:
/// <code>
/// &lt;EmptyState Title="No holds yet"&gt;
///     Held jobs appear here once you hold them from the queue.
/// &lt;/EmptyState&gt;
/// </code>
/// </summary>
public class EmptyState : ComponentBase {
    /// <summary>The condition, stated plainly. Required (the empty state has no other point).</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>Why the screen is empty, then what completes it.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Named recovery or creation actions: a restore button, a route link.
    /// Omitted when nothing is recoverable.
    /// </summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>Optional framing; Critical adds the critical style.</summary>
    [Parameter] public EmptyStateTone Tone { get; set; }

    /// <summary>
    /// Visible heading rank: 2 for a screen-level empty state, 3 for one
    /// nested inside a page or settings section.
    /// </summary>
    [Parameter] public int HeadingLevel { get; set; } = 2;

    /// <summary>
    /// Only Critical adds the modifier class; every other tone gets the base class alone.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-empty-state" +
            (Tone == EmptyStateTone.Critical ? " vp-empty-state-critical" : ""));

        // Only 3 produces an h3; any other value, including 1 or 4, renders h2.
        if (HeadingLevel == 3) {
            __builder.OpenElement(2, "h3");
            __builder.AddAttribute(3, "class", "vp-empty-state-title");
            __builder.AddContent(4, Title);
            __builder.CloseElement();
        } else {
            // Each branch uses its own sequence numbers, so switching level replaces the heading
            // element rather than patching it.
            __builder.OpenElement(5, "h2");
            __builder.AddAttribute(6, "class", "vp-empty-state-title");
            __builder.AddContent(7, Title);
            __builder.CloseElement();
        }

        // The body wrapper is always rendered, even when ChildContent is null.
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "vp-empty-state-body");
        __builder.AddContent(10, ChildContent);
        __builder.CloseElement();

        // With no Actions, the wrapper is omitted, so no empty container is left behind.
        if (Actions != null) {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "vp-empty-state-actions");
            __builder.AddContent(13, Actions);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
