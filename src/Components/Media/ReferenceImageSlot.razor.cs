/*
 * Renders one square reference-image slot that shows either a pick button or the chosen image with
 * change and clear buttons. The parent does the actual picking through OnPick. PickImage records
 * which ReferenceID was current, OnParametersSet waits for the parent to pass a different one, and
 * OnAfterRenderAsync then focuses whichever button the new state shows. Clearing goes straight to
 * OnClear and has no focus handling.
 */
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Media;

public class ReferenceImageSlot : ComponentBase
{
    /// <summary>
    /// _isAwaitingPick stays set from PickImage until the parent passes a ReferenceID other than
    /// _imageAtPick; only then does _isFocusPending ask the next render to move focus.
    /// </summary>
    private bool _isAwaitingPick;
    private bool _isFocusPending;
    /// <summary>
    /// Null is a valid value here, so a pick into an empty slot that gets any image counts as a
    /// change.
    /// </summary>
    private Guid? _imageAtPick;

    [Parameter]                 public Guid? ReferenceID { get; set; }
    [Parameter]                 public MediaItem Image { get; set; }
    [Parameter]                 public EventCallback OnPick { get; set; }
    [Parameter]                 public EventCallback OnClear { get; set; }
    [Parameter]                  public int Size { get; set; } = 160;
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    [Parameter] public string IDPrefix { get; set; } = "";

    [Inject] private VideoProducerScript Script { get; set; }

    /// <summary>
    /// All three must hold, so a slot whose ReferenceID is set but whose Image is null or missing
    /// still shows the pick button.
    /// </summary>
    private bool HasImage => ReferenceID.HasValue && Image is not null && !Image.IsMissing;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-ref-slot");
        // Size feeds a CSS custom property; the default 160 gives "--vp-slot: 160px".
        builder.AddAttribute(2, "style", $"--vp-slot: {Size}px");

        if (!HasImage || Image is null)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            // OnAfterRenderAsync builds this same IDPrefix + "pick" string to find the button.
            builder.AddAttribute(5, "id", IDPrefix + "pick");
            builder.AddAttribute(6, "class", "vp-btn vp-btn-tiny vp-ref-slot-pick");
            builder.AddAttribute(7, "aria-label", Label + ": pick an image");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
            builder.AddContent(9, "Pick image…");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<MediaThumb>(10);
            builder.AddComponentParameter(11, "RelativePath", Image.RelativePath);
            builder.AddComponentParameter(12, "Kind", Image.Kind);
            builder.AddComponentParameter(13, "AspectRatio", "1 / 1");
            builder.CloseComponent();

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "vp-visually-hidden");
            builder.AddContent(16, Label);
            builder.AddContent(17, ": ");
            builder.AddContent(18, MediaPaths.FileNameOf(Image.RelativePath));
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "vp-ref-slot-actions");

            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "id", IDPrefix + "change");
            builder.AddAttribute(24, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(25, "aria-label", Label + ": change the image");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
            builder.AddContent(27, "Change…");
            builder.CloseElement();

            builder.AddMarkupContent(28, " ");

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(32, "aria-label", Label + ": clear the image");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
            builder.AddContent(34, "Clear");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // This runs on every parameter pass but acts only while a pick is outstanding. If
        // _imageAtPick was null and ReferenceID is now a Guid, focus is queued and the wait ends;
        // an unchanged ReferenceID keeps it waiting.
        if (_isAwaitingPick && ReferenceID != _imageAtPick)
        {
            _isAwaitingPick = false;
            _isFocusPending = true;
        }
    }

    private Task PickImage()
    {
        _isAwaitingPick = true;
        _imageAtPick = ReferenceID;

        // The flags are set before the callback is invoked, so any parameter update that the pick
        // causes already finds them set.
        return OnPick.InvokeAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_isFocusPending)
        {
            return;
        }

        _isFocusPending = false;

        // Focus goes to the button this render produced: "change" if an image now shows, otherwise
        // "pick", for example when the new reference has no usable Image.
        await Script.Invoke("focusElement", IDPrefix + (HasImage ? "change" : "pick"));
    }
}
