using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TELTATRO.VideoProducerContext.Blick.Components;

public partial class ModalShell : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Unique per instance, so several open modals never share a script registration or a title id
    /// for aria-labelledby.
    /// </summary>
    private readonly string _id = $"vp-modal-{Guid.NewGuid():N}";

    // Captured from the rendered card; the script registers and focuses against this.
    private ElementReference _card;

    private DotNetObjectReference<ModalShell>? _selfReference;
    private bool _registered;

    // -------- Parameters --------

    [Parameter] [EditorRequired] public string Title { get; set; } = "";
    [Parameter] [EditorRequired] public EventCallback OnClose { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }

    [Parameter] public ModalSize Size { get; set; }

    /// <summary>
    /// Whether a click on the dim backdrop closes the window. Off by default
    /// because forms carry unsaved work — the window should only close on an explicit
    /// dismissal. Opt in only where an accidental close costs nothing.
    /// </summary>
    [Parameter] public bool ClosesOnBackdropClick { get; set; }

    [Inject] private VideoProducerScript Script { get; set; } = default!;

    private string TitleID => $"{_id}-title";

    private string SizeClass => Size switch
    {
        ModalSize.Wide => " vp-modal-card-wide",
        ModalSize.Full => " vp-modal-card-full",
        _ => "",
    };

    /// <summary>
    /// The extra attributes only an opt-in backdrop carries. Null keeps a
    /// declarative modal close unreachable from the markup: the attribute is not
    /// passed through on the standard shell at all.
    /// </summary>
    private Dictionary<string, object>? BackdropAttributes =>
        ClosesOnBackdropClick
            ? new Dictionary<string, object> { ["onclick"] = EventCallback.Factory.Create(this, Close) }
            : null;

    // -------- Lifecycle --------

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration and focus happen once; later renders reuse the same registration.
        if (!firstRender)
            return;

        // Handed to the script so Escape can call OnEscPressed; released in DisposeAsync.
        _selfReference = DotNetObjectReference.Create(this);

        _registered = await Script.Invoke(
            "modalRegister",
            args: new object?[] { _id, _selfReference, _card });

        // Focus is moved only when registration reported success.
        if (_registered)
            await Script.Invoke("modalFocus", args: new object?[] { _card });
    }

    /// <summary>
    /// Called from script, so InvokeAsync runs Close on the renderer's context.
    /// </summary>
    [JSInvokable]
    public Task OnEscPressed() => InvokeAsync(Close);

    private Task Close() => OnClose.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        // A modal disposed before its first render never registered, so there is nothing to
        // unregister.
        if (_registered)
            await Script.Invoke("modalUnregister", args: new object?[] { _id });

        _selfReference?.Dispose();
    }
}
