using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The "More" / "Less" expander on a shot's change editor: opens or
/// closes the region it controls.
/// </summary>
/// <remarks>
/// Presentational: the open flag lives in the parent, and the parent decides what the region holds
/// and whether the button shows at all. It only reports OnToggle; the parent owns the state. The chevron
/// is an inline SVG element.
/// </remarks>
public class ShotMoreButton : ComponentBase
{
    /// <summary>The id the button's aria-controls points at.</summary>
    [Parameter, EditorRequired]
    public string ControlsID { get; set; } = "";

    /// <summary>Passed through to the real button element.</summary>
    [Parameter, EditorRequired]
    public string ID { get; set; } = "";

    /// <summary>Whether the region is open (chevron flipped, aria-expanded "true").</summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>Open or close the region. Parent-hoisted (asks): the button itself only asks "toggle me".</summary>
    [Parameter]
    public EventCallback OnToggle { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "id", ID);
        __builder.AddAttribute(3, "class", "vp-btn vp-btn-tiny vp-shot-more");
        // aria-expanded is written as the strings "true"/"false" because a bool false would make
        // Blazor omit the attribute, and the state must be announced either way.
        __builder.AddAttribute(4, "aria-expanded", IsOpen ? "true" : "false");
        __builder.AddAttribute(5, "aria-controls", ControlsID);
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnToggle));
        __builder.AddContent(7, IsOpen ? "Less" : "More");
        __builder.AddMarkupContent(8, "\n    ");
        __builder.OpenElement(9, "svg");
        // The is-open class is the only thing that flips the chevron. The path itself always
        // points down.
        __builder.AddAttribute(10, "class", "vp-shot-chevron" + (IsOpen ? " is-open" : ""));
        // The chevron is decorative, so it is hidden from assistive tech and kept out of the tab
        // order. The button text already says More or Less.
        __builder.AddAttribute(11, "aria-hidden", "true");
        __builder.AddAttribute(12, "focusable", "false");
        __builder.AddAttribute(13, "width", "1em");
        __builder.AddAttribute(14, "height", "1em");
        __builder.AddAttribute(15, "viewBox", "0 0 12 12");
        __builder.AddAttribute(16, "fill", "none");
        __builder.AddAttribute(17, "stroke", "currentColor");
        __builder.AddAttribute(18, "stroke-width", "1.5");
        __builder.AddAttribute(19, "stroke-linecap", "round");
        __builder.AddAttribute(20, "stroke-linejoin", "round");
        // In the 12×12 box the path is a down-pointing V from (2,4.5) to the tip (6,8.5) and back
        // up to (10,4.5).
        __builder.AddMarkupContent(21, "<path d=\"M2 4.5l4 4 4-4\"></path>");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
