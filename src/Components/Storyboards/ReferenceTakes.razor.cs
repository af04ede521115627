/*
 * Shows a Takes toggle and, only while it is open, the take block for the given target. The open
 * state lives in this component: the toggle reports changes through IsOpenChanged, which stores
 * them and re-renders. As a result, the block is created on open and removed on close. The subject
 * only completes the toggle's accessible name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

// An image spec's takes, disclosed & out of the way until asked for.
//
// The body is `TakeBlock` — the same block a shot's takes use — over `Target`.
public class ReferenceTakes : ComponentBase
{
    /// <summary>
    /// Starts closed. It is not reset when Target changes, so the same component instance given a
    /// new target stays open.
    /// </summary>
    private bool _isOpen;

    [Parameter, EditorRequired] public TakeTarget Target { get; set; } = default!;
    [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";
    [Parameter] public string Subject { get; set; } = "";
    [Parameter] public bool ShowMadeWith { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-ref-takes");

        builder.OpenComponent<RecordToggle>(2);
        builder.AddComponentParameter(3, "IDPrefix", IDPrefix);
        builder.AddComponentParameter(4, "Text", "Takes");
        builder.AddComponentParameter(5, "AccessibleName", "Takes for " + Subject);
        builder.AddComponentParameter(6, "IsOpen", _isOpen);
        builder.AddComponentParameter(7, "IsOpenChanged",
            EventCallback.Factory.Create<bool>(this, isOpen => _isOpen = isOpen));
        builder.CloseComponent();

        if (_isOpen)
        {
            builder.OpenElement(8, "div");
            // Uses the same prefix as the toggle. For example, "ref1" gives "ref1-body".
            builder.AddAttribute(9, "id", IDPrefix + "-body");
            builder.AddAttribute(10, "class", "vp-ref-takes-body");
            builder.OpenComponent<TakeBlock>(11);
            builder.AddComponentParameter(12, "Target", Target);
            builder.AddComponentParameter(13, "IDPrefix", IDPrefix);
            builder.AddComponentParameter(14, "ShowMadeWith", ShowMadeWith);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
