/*
 * Shows one keyframe's image in a modal. The image named by the next keyframe is laid over it as
 * the end image when that item is present and not missing. A row of file names sits below, and
 * when there is no end image, the shared ComposedPromptDialog.EndImageMissingText explains why,
 * with IsLast choosing between its two messages. Closing goes through Close to the parent's
 * OnClose. When the component is disposed, a script call returns focus to the element named by
 * ReturnFocusID.
 */
using System;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>Shows a keyframe's image: the start image, and the end image when the next keyframe has one.</summary>
public class KeyframeImageDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The end image is always described as belonging to keyframe Number + 1.
    /// </summary>
    [Parameter, EditorRequired]
    public int Number { get; set; }

    [Parameter, EditorRequired]
    public MediaItem Image { get; set; } = default!;

    [Parameter]
    public MediaItem? EndImage { get; set; }

    /// <summary>
    /// When true, the missing-end text is always the last-keyframe message, whatever EndImage
    /// holds.
    /// </summary>
    [Parameter]
    public bool IsLast { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// If null, disposal leaves focus alone.
    /// </summary>
    [Parameter]
    public string? ReturnFocusID { get; set; }

    [Inject] VideoProducerScript Script { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment body = content =>
        {
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "vp-image-dialog");

            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "vp-image-dialog-frame");
            content.OpenComponent<MediaThumb>(9);
            content.AddComponentParameter(10, "RelativePath", Image.RelativePath);
            content.AddComponentParameter(11, "Kind", Image.Kind);
            content.AddComponentParameter(12, "AspectRatio", "16 / 9");
            content.CloseComponent();
            content.AddMarkupContent(13, "\n");
            content.AddMarkupContent(14, "<span class=\"vp-image-dialog-start\" aria-hidden=\"true\">Start</span>");
            // The pattern excludes both a null EndImage and one marked missing, so neither is
            // drawn.
            if (EndImage is { IsMissing: false } endFrame)
            {
                content.OpenElement(15, "span");
                content.AddAttribute(16, "class", "vp-image-dialog-end");
                content.AddAttribute(17, "role", "img");
                // The visible "End" chip is hidden from assistive technology, so this label names
                // the image instead.
                content.AddAttribute(18, "aria-label", $"End image: keyframe {Number + 1}'s image");
                content.OpenComponent<MediaThumb>(19);
                content.AddComponentParameter(20, "RelativePath", endFrame.RelativePath);
                content.AddComponentParameter(21, "Kind", endFrame.Kind);
                content.AddComponentParameter(22, "AspectRatio", "16 / 9");
                content.CloseComponent();
                content.AddMarkupContent(23, "\n");
                content.AddMarkupContent(24, "<span class=\"vp-image-dialog-end-chip\" aria-hidden=\"true\">End</span>");
                content.CloseElement();
            }
            content.CloseElement();
            content.AddMarkupContent(25, "\n");

            content.OpenElement(26, "div");
            content.AddAttribute(27, "class", "vp-image-dialog-names");

            content.OpenElement(28, "div");
            content.AddAttribute(29, "class", "vp-image-dialog-name");
            content.AddMarkupContent(30, "<span class=\"vp-image-dialog-label\">Start</span>\n");
            content.OpenElement(31, "span");
            content.AddAttribute(32, "id", "kf-image-start-name");
            content.AddAttribute(33, "class", "vp-image-dialog-file");
            content.AddContent(34, FileNameOf(Image));
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(35, "\n");

            content.OpenElement(36, "div");
            content.AddAttribute(37, "class", "vp-image-dialog-name");
            if (EndImage is { IsMissing: false } endImage)
            {
                content.OpenElement(38, "span");
                content.AddAttribute(39, "class", "vp-image-dialog-label");
                content.AddContent(40, $"End — keyframe {Number + 1}");
                content.CloseElement();
                content.AddMarkupContent(41, "\n");
                content.OpenElement(42, "span");
                content.AddAttribute(43, "id", "kf-image-end-name");
                content.AddAttribute(44, "class", "vp-image-dialog-file");
                content.AddContent(45, FileNameOf(endImage));
                content.CloseElement();
            }
            else
            {
                content.OpenElement(46, "span");
                content.AddAttribute(47, "id", "kf-image-end-missing");
                content.AddAttribute(48, "class", "vp-image-dialog-label");
                // Example: with Number 3, IsLast false and no usable end image, this shows "No end
                // image yet: keyframe 4 has no image."; with IsLast true it shows
                // LastKeyframeEndText.
                content.AddContent(49, ComposedPromptDialog.EndImageMissingText(IsLast ? null : Number + 1, EndImage));
                content.CloseElement();
            }
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
        };

        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", $"Images — keyframe {Number}");
        builder.AddComponentParameter(2, "Size", ModalSize.Wide);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddAttribute(4, "ChildContent", body);
        builder.CloseComponent();
    }

    /// <summary>
    /// Unlike the dialog's nullable helper, this one requires an item; Image is a required
    /// parameter.
    /// </summary>
    static string? FileNameOf(MediaItem item) => System.IO.Path.GetFileName(item.RelativePath);

    Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Focus returns when the dialog leaves the render tree, however it was closed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (ReturnFocusID is not null)
        {
            await Script.Invoke("focusElement", ReturnFocusID);
        }
    }
}
