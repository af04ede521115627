using System.Collections.Immutable;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// A single-select filter bar of chips, one "on" at a time. Each chip is a
/// toggle button (aria-pressed); the component is generic over the value so
/// any bar can use it.
///
/// Down-only: pressing an inactive chip selects it and fires
/// SelectedChanged; pressing the active chip is a no-op (the "All" chip is the
/// off state). Keyboard works because these are real buttons.
///
/// Example:
/// <code>
/// &lt;FilterChipBar Label="Review filter" Items="..." @bind-Selected="filter" /&gt;
/// </code>
/// </summary>
public class FilterChipBar<TValue> : ComponentBase {
    /// <summary>Accessible group name ("Review filter", "Scope").</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    /// <summary>Chips in display order. Distinct keys per item.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<FilterChip<TValue>> Items { get; set; }
        = ImmutableArray<FilterChip<TValue>>.Empty;

    /// <summary>The active filter (@bind-Selected).</summary>
    [Parameter] public TValue Selected { get; set; } = default!;

    /// <summary>Fires only on an actual change; the active chip is inert.</summary>
    [Parameter] public EventCallback<TValue> SelectedChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-chip-bar");
        // A group with an aria-label gives the chips a shared name for assistive technology.
        __builder.AddAttribute(2, "role", "group");
        __builder.AddAttribute(3, "aria-label", Label);

        foreach (var item in Items) {
            // Uses default equality, so a null Selected matches a chip whose Value is null. Items
            // sharing a value would all show as pressed.
            var isPressed = EqualityComparer<TValue>.Default.Equals(item.Value, Selected);
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "class", "vp-chip");
            __builder.AddAttribute(7, "title", item.Title);
            __builder.AddAttribute(8, "aria-pressed", isPressed ? "true" : "false");
            __builder.AddAttribute(9, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(item, isPressed)));
            __builder.AddContent(10, item.Label);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Pressing the active chip raises nothing; the bar never clears a selection itself.
    /// </summary>
    private Task Press(FilterChip<TValue> item, bool isPressed) =>
        isPressed
            ? Task.CompletedTask
            : SelectedChanged.InvokeAsync(item.Value);
}
