using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// The arrow-then-name button - one <see cref="RecordChevron"/>, then the
/// text - that opens and closes a body: the same arrow and the same spacing
/// everywhere, in one place.
/// </summary>
public class RecordToggle : ComponentBase
{
    /// <summary>
    /// The prefix of the button's id, <c>{prefix}-toggle</c>, and of the body
    /// it controls, <c>{prefix}-body</c>.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string IDPrefix { get; set; } = "";

    /// <summary>
    /// The visible text after the chevron.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Text { get; set; } = "";

    /// <summary>
    /// The accessible name, when it is not the visible text. Null means the
    /// visible text names the button on its own.
    /// </summary>
    [Parameter]
    public string? AccessibleName { get; set; }

    /// <summary>
    /// Whether the body is open (the button's <c>aria-expanded</c>).
    /// </summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>
    /// The two-way binder's own callback.
    /// </summary>
    [Parameter]
    public EventCallback<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// The chevron comes before the text inside the one button, so clicking either one toggles.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "id", IDPrefix + "-toggle");
        __builder.AddAttribute(3, "class", "vp-link-button vp-record-toggle");
        // Always the string "true" or "false", never left out.
        __builder.AddAttribute(4, "aria-expanded", IsOpen ? "true" : "false");
        __builder.AddAttribute(5, "aria-controls", IDPrefix + "-body");
        // Blazor leaves out an attribute whose value is null, so a null AccessibleName lets the
        // visible text name the button.
        __builder.AddAttribute(6, "aria-label", AccessibleName);
        __builder.AddAttribute<MouseEventArgs>(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Toggle)));
        __builder.OpenComponent<RecordChevron>(8);
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\n    ");
        __builder.OpenElement(10, "span");
        __builder.AddContent(11, Text);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// IsOpen is not flipped here. The parent has to store the new value and pass it back. With no
    /// IsOpenChanged bound, a click changes nothing.
    /// </summary>
    private Task Toggle() => IsOpenChanged.InvokeAsync(!IsOpen);
}
