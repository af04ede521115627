using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// One look field — LOCATION, LIGHTING, VIEW PITCH, HEIGHT, FOCAL LENGTH,
/// LENS, COLOR — with its source tag.
///
/// The contract this exists to carry: the PLACEHOLDER is the resolved default
/// and the SOURCE TAG names where it came from; the value stays blank until
/// the human decides otherwise, so blank is never substituted.
///
/// The tag id is derived from the field's ID ("-source").
///
/// Example:
/// <code>
/// &lt;LookField ID="look_pitch" Label="PITCH" OnBlur="Save" HintID="look_pitch_hint"
///     @bind-Value="detail.Pitch" Resolved="@(resolver.Resolve(LookSlot.Pitch))" /&gt;
/// </code>
/// </summary>
public class LookField : ComponentBase {
    /// <summary>Fires on every input; OnBlur is the commit.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    /// <summary>
    /// Fires on every blur, whether or not the value changed.
    /// </summary>
    [Parameter] public EventCallback OnBlur { get; set; }

    /// <summary>
    /// The effective default: the field's placeholder, and its source tag
    /// while the value is blank. Pass LookValue.Empty for a field with nothing
    /// under it.
    /// </summary>
    [Parameter, EditorRequired] public LookValue? Resolved { get; set; }

    /// <summary>
    /// Id of the field group's hint text, added to aria-describedby after the
    /// source tag.
    /// </summary>
    [Parameter] public string? HintID { get; set; }

    /// <summary>Element id, passed by the caller to share a namespace with its slice.</summary>
    [Parameter, EditorRequired] public string ID { get; set; } = "";
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter] public string Value { get; set; } = "";

    /// <summary>
    /// ID "look_pitch" gives "look_pitch-source".
    /// </summary>
    private string TagID => ID + "-source";

    /// <summary>
    /// The placeholder AND its tag are shown together or not at all: a reader
    /// must never see one without the other.
    /// </summary>
    private bool IsShowingDefault =>
        string.IsNullOrWhiteSpace(Value)
        && Resolved!.Source is LookSource.Default or LookSource.Location or LookSource.Shot;

    /// <summary>
    /// Location and Shot get their own wording; Default and any other source read "from base
    /// prompt".
    /// </summary>
    private string SourceName =>
        Resolved!.Source switch {
            LookSource.Location => "from location",
            LookSource.Shot => "from view",
            _ => "from base prompt",
        };

    /// <summary>
    /// Space-joined ids, tag first: "look_pitch-source look_pitch_hint". Typed text drops the tag
    /// id. With neither id, the result is null and the attribute is omitted.
    /// </summary>
    private string? DescribedBy =>
        string.Join(' ', ((IReadOnlyList<string?>)[
            IsShowingDefault ? TagID : null,
            HintID])
            .Where(id => id is not null)) is { Length: > 0 } ids
            ? ids
            : null;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-field");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "vp-label-row");
        __builder.OpenElement(4, "label");
        __builder.AddAttribute(5, "for", ID);
        __builder.AddContent(6, Label);
        __builder.CloseElement();
        // Resolved is dereferenced without a null check whenever Value is blank. The tag shares
        // IsShowingDefault with the placeholder, so the two appear and vanish together.
        if (IsShowingDefault && Resolved!.Source != LookSource.Empty) {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "id", TagID);
            __builder.AddAttribute(9, "class", "vp-source-tag");
            __builder.AddAttribute(10, "data-source", Resolved.Source);
            __builder.AddContent(11, SourceName);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n    ");

        __builder.OpenElement(13, "input");
        __builder.AddAttribute(14, "id", ID);
        __builder.AddAttribute(15, "class", "vp-input");
        __builder.AddAttribute(16, "type", "text");
        __builder.AddAttribute(17, "autocomplete", "off");
        // Null omits the placeholder once the user has typed, so no inherited default shows behind
        // their value.
        __builder.AddAttribute(18, "placeholder", IsShowingDefault ? Resolved!.Text : null);
        __builder.AddAttribute(19, "aria-describedby", DescribedBy);
        // One-way value; the parent feeds edits back in through ValueChanged.
        __builder.AddAttribute(20, "value", Value);
        __builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => ValueChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty)));
        __builder.AddAttribute(22, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
