using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// Example:
/// <code>
/// &lt;ConfirmDialog Title="Delete shot?"
///     Message="This removes the shot and its pieces."
///     ConfirmLabel="Delete" ConfirmedFocusID="next-shot-edit"
///     IsDestructive="true" OnConfirm="Delete" OnCancel="Close" /&gt;
/// </code>
/// </summary>
public class ConfirmDialog : ComponentBase, IAsyncDisposable {
    private ElementReference _cancelButton;
    private ElementReference _confirmButton;
    private bool _isBusy;
    private bool _isConfirmed;

    /// <summary>Modal title.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>Destructive-action consequence copy.</summary>
    [Parameter, EditorRequired] public RenderFragment? Message { get; set; }

    /// <summary>Confirm-button label, e.g. "Remove".</summary>
    [Parameter, EditorRequired] public string ConfirmLabel { get; set; } = "";

    /// <summary>Cancel-button label. Default "Cancel".</summary>
    [Parameter] public string CancelLabel { get; set; } = "Cancel";

    /// <summary>
    /// When true, the confirm button is styled as danger and cancel takes
    /// focus on open (the safe default for destructive prompts).
    /// </summary>
    [Parameter] public bool IsDestructive { get; set; }

    /// <summary>
    /// Gates the primary. A parent that needs an explicit acknowledgement
    /// checkbox binds it here. Default true.
    /// </summary>
    [Parameter] public bool CanConfirm { get; set; } = true;

    /// <summary>Confirm action.</summary>
    [Parameter] public EventCallback OnConfirm { get; set; }

    /// <summary>
    /// Cancel / scrim / Esc action. Must be the modal's real close action: the
    /// shell's close is bound to it, so a no-op here becomes a dead cancel
    /// button.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Element id to focus as the dialog unwinds, returning the user to their
    /// place.
    ///
    /// Set this whenever the initiating control still exists on completion.
    /// <see cref="ConfirmedFocusID"/> wins on confirm, so a destructive dialog
    /// should give a ReturnFocusID independently of confirm.
    /// </summary>
    [Parameter] public string? ReturnFocusID { get; set; }

    /// <summary>
    /// Element id to focus on a confirmed action, which overrides
    /// ReturnFocusID. When null, ReturnFocusID is used.
    /// </summary>
    [Parameter] public string? ConfirmedFocusID { get; set; }

    /// <summary>
    /// The shell's close (scrim, Esc) and the footer cancel button both route through Cancel, so
    /// all dismissals share its busy guard.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenComponent<ModalShell>(0);
        __builder.AddComponentParameter(1, "Title", Title);
        __builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Cancel));
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)(body => body.AddContent(4, Message)));
        __builder.AddAttribute(5, "Footer", (RenderFragment)(footer => {
            footer.OpenElement(6, "button");
            footer.AddAttribute(7, "type", "button");
            footer.AddAttribute(8, "class", "vp-btn");
            // Cancel is disabled while a confirm is in flight, so the dialog cannot be dismissed
            // partway through the action.
            footer.AddAttribute(9, "disabled", _isBusy);
            footer.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            footer.AddElementReferenceCapture(11, reference => _cancelButton = reference);
            footer.AddContent(12, CancelLabel);
            footer.CloseElement();
            footer.AddMarkupContent(13, "\n        ");
            footer.OpenElement(14, "button");
            footer.AddAttribute(15, "type", "button");
            footer.AddAttribute(16, "class", "vp-btn " + (IsDestructive ? "vp-btn-danger" : "vp-btn-primary"));
            // Also disabled until CanConfirm is true. Confirm re-checks both flags because a click
            // can land before the disabled state re-renders.
            footer.AddAttribute(17, "disabled", _isBusy || !CanConfirm);
            footer.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            footer.AddElementReferenceCapture(19, reference => _confirmButton = reference);
            // While busy the label gains an ellipsis: "Delete" shows as "Delete…".
            footer.AddContent(20, _isBusy ? ConfirmLabel + "…" : ConfirmLabel);
            footer.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Focus is placed only on the first render, so later re-renders (busy toggling, CanConfirm
    /// changes) never pull focus back to a button.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        if (firstRender) {
            await Forms.ElementFocus.TryFocus(
                IsDestructive ? _cancelButton : _confirmButton);
        }
    }

    private async Task Confirm() {
        // Blocks re-entry from a double click while an earlier OnConfirm is still awaiting.
        if (_isBusy || CanConfirm == false) { return; }
        _isBusy = true;
        // Set before invoking and never cleared, so disposal picks the confirmed focus target even
        // if OnConfirm throws.
        _isConfirmed = true;
        try {
            await OnConfirm.InvokeAsync();
        } finally {
            // Re-enables both buttons even when OnConfirm throws.
            _isBusy = false;
        }
    }

    /// <summary>
    /// Any cancel path is ignored while a confirm is running.
    /// </summary>
    private Task Cancel() => _isBusy ? Task.CompletedTask : OnCancel.InvokeAsync();

    /// <summary>
    /// Returns focus to the chosen element as the dialog goes away. Without
    /// this, focus lands on document.body when the trigger button unmounts.
    /// </summary>
    public async ValueTask DisposeAsync() {
        // Confirmed: ConfirmedFocusID, falling back to ReturnFocusID. Cancelled: ReturnFocusID
        // only. With only ReturnFocusID set, both outcomes focus it.
        string? target = _isConfirmed
            ? ConfirmedFocusID ?? ReturnFocusID
            : ReturnFocusID;
        // With no target, no script call is made and the browser decides where focus goes.
        if (target != null) {
            await Script.Invoke("focusElement", target);
        }
    }

    [Inject] private VideoProducerScript Script { get; set; } = null!;
}
