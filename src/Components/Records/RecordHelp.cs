using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// <b>What is this?</b> for a record: closed, a couple of quiet words, with
/// the whole explanation behind one click.
///
/// <para>
/// It uses the same toggle as the rest of the records rather than a control
/// of its own.
/// </para>
/// </summary>
public class RecordHelp : ComponentBase
{
    /// <summary>The explanation itself, shown once this is open.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The toggle's words.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>
    /// Prefix for the ids of this instance's toggle and body, so that several
    /// instances on one page do not share ids.
    /// </summary>
    [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";

    /// <summary>
    /// The open state lives here, not in the toggle, and starts closed each time this component is
    /// created.
    /// </summary>
    private bool _isOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-record-help");

        builder.OpenComponent<RecordToggle>(2);
        builder.AddComponentParameter(3, nameof(RecordToggle.IDPrefix), IDPrefix);
        builder.AddComponentParameter(4, nameof(RecordToggle.Text), Title);
        builder.AddComponentParameter(5, nameof(RecordToggle.IsOpen), _isOpen);
        // Binding the callback to this component makes Blazor render it again after the toggle
        // reports, which draws or removes the body.
        builder.AddComponentParameter(6, nameof(RecordToggle.IsOpenChanged),
            EventCallback.Factory.Create<bool>(this, value => _isOpen = value));
        builder.CloseComponent();

        // The body is drawn only while open.
        if (_isOpen)
        {
            // While closed, the body is removed rather than hidden, so ChildContent is built anew
            // on each opening.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "id", IDPrefix + "-body");
            builder.AddAttribute(9, "class", "vp-record-help-body");
            builder.AddContent(10, ChildContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
