using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// The clipboard-copy control, with a visible "Copied" / "Copy failed" state
/// that reverts to the resting label after a short while, and a polite live
/// region announcing the outcome.
///
/// The button always carries a small copy icon next to its label.
///
/// The text is a Func rather than a string: prompts run to tens of KB, and
/// the reader is consulted at click time so the clipboard always holds the
/// latest compose.
///
/// Example:
/// <code>
/// &lt;CopyButton Text="@(() => promptBody)" AccessibleName="Copy Shot 3/03 prompt" /&gt;
/// </code>
/// </summary>
public class CopyButton : ComponentBase, IDisposable {
    /// <summary>Resolved at click time, not render time.</summary>
    [Parameter, EditorRequired] public Func<string> Text { get; set; } = () => "";
    /// <summary>Resting label. "Copy" when unset.</summary>
    [Parameter] public string Label { get; set; } = "Copy";
    /// <summary>
    /// What a screen reader announces: "Copy Shot 2/04 US prompt". Without it
    /// every copy control announces identically.
    /// </summary>
    [Parameter, EditorRequired] public string AccessibleName { get; set; } = "";

    /// <summary>
    /// Button treatment (global Button class). Default Ghost+Tiny is the
    /// demoted companion-copy layer.
    /// </summary>
    [Parameter] public CopyButtonStyle Style { get; set; }

    /// <summary>Fired after a confirmed clipboard write; not fired on Failed.</summary>
    [Parameter] public EventCallback OnCopied { get; set; }

    private enum CopyState { Ready, Copied, Failed }

    /// <summary>
    /// Failure stays visible twice as long as success: 4 s against 2 s.
    /// </summary>
    private static readonly TimeSpan CopiedDuration = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FailedDuration = TimeSpan.FromSeconds(4);

    private CopyState _state = CopyState.Ready;
    private CancellationTokenSource? _revert;
    /// <summary>
    /// Cleared by RevertAfter only. Intentionally NOT cleared by CancelRevert:
    /// a second click cancels the prior revert and must not retract the prior
    /// click's AT announcement before the new outcome replaces it.
    /// </summary>
    private string _announcement = "";

    /// <summary>
    /// The revert delay runs on this injected clock rather than the system timer directly.
    /// </summary>
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private Hosting.IClipboard Clipboard { get; set; } = null!;

    private string ButtonClass => Style switch {
        CopyButtonStyle.Primary => "vp-btn vp-btn-primary",
        CopyButtonStyle.Ghost => "vp-btn vp-btn-ghost",
        // Tiny is folded into the demoted default.
        // Opt into Ghost or Primary when a copy control is the primary task.
        _ => "vp-btn vp-btn-ghost vp-btn-tiny",
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", ButtonClass + " vp-copy-button");
        __builder.AddAttribute(3, "aria-label", AccessibleName);
        __builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));
        // The icon is aria-hidden and not focusable, so the accessible name comes from aria-label
        // alone.
        __builder.AddMarkupContent(5, "<svg class=\"vp-copy-icon\" aria-hidden=\"true\" focusable=\"false\" width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><rect x=\"5.5\" y=\"5.5\" width=\"8.5\" height=\"8.5\" rx=\"1.5\"></rect><path d=\"M10.5 3.5V3a1 1 0 0 0-1-1H3a1 1 0 0 0-1 1v6.5a1 1 0 0 0 1 1h.5\"></path></svg>");
        switch (_state) {
            case CopyState.Copied:
                __builder.AddMarkupContent(6, "<span class=\"vp-copy-ok\">Copied</span>");
                break;
            case CopyState.Failed:
                __builder.AddMarkupContent(7, "<span class=\"vp-copy-failed\">Copy failed</span>");
                break;
            default:
                __builder.AddContent(8, Label);
                break;
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n");

        // The live region lives outside the button and is always rendered, so screen readers pick
        // up changes to its text.
        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "vp-visually-hidden");
        __builder.AddAttribute(12, "role", "status");
        __builder.AddAttribute(13, "aria-live", "polite");
        __builder.AddContent(14, _announcement);
        __builder.CloseElement();
    }

    private async Task Click() {
        // Cancels any pending revert first, so an earlier click's timer cannot reset this click's
        // outcome.
        CancelRevert();
        var isCopied = false;
        try {
            // Text() is evaluated here; an exception it throws is caught below and shown as a
            // failed copy.
            await Clipboard.Copy(Text());
            _state = CopyState.Copied;
            isCopied = true;
            _announcement = "Copied";
        } catch (Exception) {
            // No secure context, unfocused page, permission denial: show the
            // failure rather than claim success.
            _state = CopyState.Failed;
            _announcement = "Copy failed";
        }
        // Restart only after the outcome and its announcement have been
        // published. A newer click still cancels this click before the next
        // await, so a delayed caller cannot repaint over current feedback.
        _revert = new CancellationTokenSource();
        // Not awaited: Click goes on to OnCopied while the timer runs, and RevertAfter handles its
        // own cancellation.
        RevertAfter(isCopied ? CopiedDuration : FailedDuration, _revert.Token);
        // OnCopied is independent of the feedback timer.
        if (isCopied) {
            // Only after a confirmed write; a failed copy never raises OnCopied.
            await OnCopied.InvokeAsync();
        }
    }

    private async Task RevertAfter(TimeSpan duration, CancellationToken token) {
        try {
            // Cancellation by a newer click or by disposal ends quietly. The
            // ObjectDisposedException catch covers a token source already disposed by
            // CancelRevert.
            await Task.Delay(duration, Time, token);
        } catch (OperationCanceledException) {
            return;
        } catch (ObjectDisposedException) {
            return;
        }
        _state = CopyState.Ready;
        _announcement = "";
        // This runs after a timer rather than inside a UI event, so the re-render is requested
        // through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    private void CancelRevert() {
        // Cancel runs before Dispose, and the field is nulled so a later call becomes a no-op.
        _revert?.Cancel();
        _revert?.Dispose();
        _revert = null;
    }

    /// <summary>
    /// Disposal stops a pending revert from touching a component that is gone.
    /// </summary>
    public void Dispose() => CancelRevert();
}
