/*
 * Renders a labelled group with one tile per prompt attachment. An attachment counts as met only
 * when it is flagged on disk and some media item that is not missing has the same file name,
 * compared case-insensitively. A met tile shows a thumbnail, a caption and a met mark. Otherwise
 * the tile shows a placeholder slot, a missing mark and a button that raises OnGoTo with that
 * attachment, leaving navigation to the parent. The button's visible text and its accessible name
 * both come from GoName.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

// The pictures one generation attaches, each shown as met with its thumbnail or as
// missing with a button that leads to where it is made.
public class PromptAttachmentRow : ComponentBase
{
    /// <summary>
    /// Their order sets the tile order and the index in each Go button's id.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<PromptAttachment> Attachments { get; set; } =
        System.Array.Empty<PromptAttachment>();

    [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";

    // What the group is, out loud.
    [Parameter] public string Label { get; set; } = "Images to attach";

    /// <summary>
    /// Searched by file name, not by key. An empty map makes every attachment render as missing.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } =
        new Dictionary<Guid, MediaItem>();

    /// <summary>
    /// Raised with the attachment whose Go button was clicked. With no handler bound, the click
    /// does nothing.
    /// </summary>
    [Parameter] public EventCallback<PromptAttachment> OnGoTo { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", IDPrefix);
        builder.AddAttribute(2, "class", "vp-composed-images vp-composed-references vp-shot-reference-row");
        builder.AddAttribute(3, "role", "group");
        builder.AddAttribute(4, "aria-label", Label);

        for (int index = 0; index < Attachments.Count; index++)
        {
            var attachment = Attachments[index];
            // Used for the Go button id. For example, prefix "shot3" and the third attachment give
            // "shot3-2-go".
            int position = index;

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "vp-composed-image vp-shot-reference");
            builder.AddAttribute(7, "data-kind", attachment.Kind);
            builder.AddAttribute(8, "data-subject", attachment.SubjectID);

            // The disk flag is checked first, so the lookup runs only for attachments that claim a
            // file. A flagged attachment with no matching media item still renders as missing.
            MediaItem? row = attachment.IsOnDisk ? RowOf(attachment) : null;
            if (row is not null)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "vp-composed-image-thumb is-square");
                builder.OpenComponent<MediaThumb>(11);
                builder.AddComponentParameter(12, "RelativePath", row.RelativePath);
                builder.AddComponentParameter(13, "Kind", row.Kind);
                // Thumbnails are cropped to squares so that tiles line up whatever the image's
                // shape.
                builder.AddComponentParameter(14, "AspectRatio", "1 / 1");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "vp-shot-reference-caption");
                builder.AddContent(18, attachment.Label);
                builder.AddMarkupContent(19, " · ");
                builder.AddContent(20, attachment.FileName);
                builder.CloseElement();

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "vp-shot-reference-state");
                builder.OpenComponent<MetMark>(24);
                builder.AddComponentParameter(25, "IsMet", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "vp-shot-reference-slot");
                // The slot repeats the label for sight only. The caption below carries it for
                // screen readers.
                builder.AddAttribute(28, "aria-hidden", "true");
                builder.OpenElement(29, "span");
                builder.AddContent(30, attachment.Label);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "vp-shot-reference-caption");
                builder.AddContent(34, attachment.Label);
                builder.CloseElement();

                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "vp-shot-reference-state");
                builder.OpenComponent<MetMark>(38);
                builder.AddComponentParameter(39, "IsMet", false);
                // The trailing separator joins the mark's word to the Go button that follows
                // inside the same state span.
                builder.AddComponentParameter(40, "Text", "Missing · ");
                builder.CloseComponent();

                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "id", $"{IDPrefix}-{position}-go");
                builder.AddAttribute(45, "class", "vp-link-button");
                builder.AddAttribute(46, "aria-label", GoAccessibleName(attachment));
                builder.AddAttribute(47, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGoTo.InvokeAsync(attachment)));
                builder.AddContent(48, "Go to ");
                builder.AddContent(49, GoName(attachment));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Scans all media for each on-disk attachment. The first item that is not missing and whose
    /// reference file name matches wins, so duplicate names resolve to whichever item the
    /// dictionary enumerates first.
    /// </summary>
    private MediaItem? RowOf(PromptAttachment attachment) =>
        MediaByID.Values.FirstOrDefault(row =>
            !row.IsMissing &&
            string.Equals(ReferenceImageFiles.NameOf(row), attachment.FileName,
                          StringComparison.OrdinalIgnoreCase));

    // What the Go button is called by: where it leads and which image is made there.
    public static string GoAccessibleName(PromptAttachment attachment) =>
        $"Go to {GoName(attachment)}, where the missing {attachment.Label} image is made";

    /// <summary>
    /// Base reference images lead to the base prompt. Other attachments are named by their own
    /// label; for example, label "Hero" gives "Go to Hero".
    /// </summary>
    private static string GoName(PromptAttachment attachment) =>
        attachment.Kind == PromptAttachmentKind.BaseReferenceImage
            ? "Base prompt"
            : attachment.Label;
}
