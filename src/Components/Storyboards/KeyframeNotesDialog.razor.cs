using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// Free notes on a keyframe, one at a time. It takes the keyframe's number and its current text,
/// reports every keystroke, and says when it closes, so the section applies the change
/// and puts focus back where the keyframe's note was.
/// </summary>
public class KeyframeNotesDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>The note field's id, so focus can be put there.</summary>
    public const string TextAreaID = "kf-notes-text";

    /// <summary>
    /// Number appears only in the title, as "Notes — keyframe 3" for keyframe 3.
    /// </summary>
    [Parameter, EditorRequired] public int Number { get; set; }

    /// <summary>The current note text; the default lets the dialog render before the section loads the keyframe.</summary>
    [Parameter] public string Notes { get; set; } = "";

    /// <summary>Raised with the whole text on every change to it.</summary>
    [Parameter] public EventCallback<string> OnTyped { get; set; }

    /// <summary>Raised when the dialog asks to be closed.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>The element the section passes the focus back to when the dialog goes.</summary>
    [Parameter] public string? ReturnFocusID { get; set; }

    [Inject] private VideoProducerScript Script { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", $"Notes — keyframe {Number}");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "vp-field vp-notes-dialog");
            // The label's for has to stay equal to TextAreaID.
            content.AddMarkupContent(6, "<label for=\"kf-notes-text\" class=\"vp-visually-hidden\">Notes</label>\n            ");

            content.OpenElement(7, "textarea");
            content.AddAttribute(8, "id", TextAreaID);
            content.AddAttribute(9, "class", "vp-input vp-textarea");
            content.AddAttribute(10, "rows", "14");
            // This has to match the hint paragraph's id below.
            content.AddAttribute(11, "aria-describedby", "kf-notes-hint");
            // The value is only written, never bound. The text shown is whatever Notes the section
            // passes back after OnTyped.
            content.AddAttribute(12, "value", Notes);
            content.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Typed));
            content.CloseElement();

            content.AddMarkupContent(14, "\n            ");
            content.AddMarkupContent(15, "<p class=\"vp-hint\" id=\"kf-notes-hint\">Saved as you type.</p>");
            content.CloseElement();
        }));
        builder.AddAttribute(16, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(17, "button");
            footer.AddAttribute(18, "type", "button");
            footer.AddAttribute(19, "class", "vp-btn vp-btn-primary");
            footer.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            footer.AddContent(21, "Done");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render moves focus. Each keystroke comes back as a new Notes and
        // re-renders, and refocusing then would pull the caret to the end mid-edit.
        if (!firstRender) return;
        // Focus goes first, so the caret is placed in the field that holds it.
        await Script.Invoke("focusElement", TextAreaID);
        await Script.Invoke("placeCaretAtEnd", TextAreaID);
    }

    /// <summary>
    /// A missing value is reported as an empty string, never null.
    /// </summary>
    private Task Typed(ChangeEventArgs e) => OnTyped.InvokeAsync(e.Value?.ToString() ?? "");

    private Task Close() => OnClose.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        // Without a ReturnFocusID, closing moves focus nowhere.
        if (ReturnFocusID is not null) await Script.Invoke("focusElement", ReturnFocusID);
    }
}
