using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Props;

/// <summary>The prop card's authored main prompt: the editor, the composed string it becomes, and its Copy/Send chrome.</summary>
/// <remarks>A style reference on the storyboard's base prompt switches the hint to the one-image form and is attached through
/// the shared storyboard reference column, the same one the base prompt's Style reference uses.</remarks>
public class PropMainPromptArea : BlurCommitEditor
{
    /// <summary>
    /// Used when no style reference resolves, so nothing is attached.
    /// </summary>
    private const string NoImageHint = "Paste into your image generator.";
    /// <summary>
    /// Used only when a style reference resolves. It promises one attached image, which is what
    /// StyleReferences returns in that case.
    /// </summary>
    private const string OneImageHint = "Paste into your image generator with the image below attached.";

    /// <summary>Draws the prompt editor, the composed prompt block, the missing-style line and, when set, the style reference to attach.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once so the data-hint-kind attribute and the hint text below are decided by the
        // same lookup within a render.
        var styleName = StyleReferenceName;

        // Sequence numbers are fixed literals, and the renderer diffs by them. Each one must stay
        // unique and in source order, including those inside the conditional block, or updates
        // match the wrong frames.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", IDPrefix + "prompt");
        builder.AddContent(4, "Prop prompt");
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");
        builder.OpenElement(6, "textarea");
        builder.AddAttribute(7, "id", IDPrefix + "prompt");
        builder.AddAttribute(8, "class", "vp-input vp-textarea");
        builder.AddAttribute(9, "rows", "4");
        builder.AddAttribute(10, "aria-describedby", IDPrefix + "prompt-hint");
        builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(12, "value", BindConverter.FormatValue(Prop.PropPrompt));
        // Every keystroke writes straight onto the Prop, so Composed picks up the new text on the
        // next render.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, async value =>
        {
            Prop.PropPrompt = value;
            await Edited();
        }, Prop.PropPrompt));
        // Tells the renderer that oninput already updates "value" in the browser, so re-rendering
        // while the author types leaves the textarea's text alone.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "id", IDPrefix + "prompt-hint");
        builder.AddAttribute(17, "class", "vp-hint");
        builder.AddContent(18, "Leave blank and the prompt is built from Look, Size and the colour rule. What you write here is used as written.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "id", IDPrefix + "prompt-area");
        builder.AddAttribute(22, "class", "vp-sheet-prompt");
        builder.AddAttribute(23, "data-hint-kind", styleName is null ? "no-image" : "one-image");
        builder.OpenComponent<ShotPromptBlock>(24);
        builder.AddComponentParameter(25, "Title", "Prompt");
        builder.AddComponentParameter(26, "Text", Composed);
        builder.AddComponentParameter(27, "BodyID", IDPrefix + "composed");
        builder.AddComponentParameter(28, "Hint", styleName is null ? NoImageHint : OneImageHint);
        builder.AddComponentParameter(29, "CopyAccessibleName", "Copy the prop prompt for " + Subject);
        builder.AddComponentParameter(30, "SendTarget", new TakeTarget(TakeTargetKind.Prop, Prop._id));
        // Passed as a delegate, not a list, so the references are resolved from MediaByID at the
        // moment Send runs rather than when this area last rendered.
        builder.AddComponentParameter(31, "SendReferences", new Func<IReadOnlyList<ImagePromptReference>>(StyleReferences));
        // Points the prompt block at the missing-style line rendered below under StyleMissingID,
        // so both use the same id.
        builder.AddComponentParameter(32, "DescribedBy", StyleMissingLine.DescribedByFor(Storyboard.BasePrompt, StyleMissingID));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");

        builder.OpenComponent<StyleMissingLine>(34);
        builder.AddComponentParameter(35, "BasePrompt", Storyboard.BasePrompt);
        builder.AddComponentParameter(36, "ID", StyleMissingID);
        builder.AddComponentParameter(37, "OnGoToBasePrompt", OnGoToBasePrompt);
        builder.CloseComponent();

        // Keyed on the id being set, not on styleName, so this row can render even in a render
        // where styleName is null.
        if (Storyboard.BasePrompt.StyleReferenceMediaItemID.HasValue)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "vp-shot-references");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "id", IDPrefix + "attach-label");
            builder.AddAttribute(42, "class", "vp-field-label");
            builder.AddContent(43, "Reference image to attach");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n        ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "vp-composed-images vp-composed-references vp-shot-reference-row");
            builder.AddAttribute(47, "role", "group");
            builder.AddAttribute(48, "aria-labelledby", IDPrefix + "attach-label");
            builder.OpenComponent<StyleReferenceColumn>(49);
            builder.AddComponentParameter(50, "BasePrompt", Storyboard.BasePrompt);
            builder.AddComponentParameter(51, "MediaByID", MediaByID);
            builder.AddComponentParameter(52, "IDPrefix", IDPrefix);
            builder.AddComponentParameter(53, "OnReveal", OnReveal);
            builder.AddComponentParameter(54, "OnGoToBasePrompt", OnGoToBasePrompt);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>The storyboard the prop belongs to, read for its base prompt's look, colour rule and style reference.</summary>
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = null!;

    /// <summary>The prop being edited.</summary>
    [Parameter, EditorRequired] public Prop Prop { get; set; } = null!;

    /// <summary><c>Reveal</c> on a placeholder line, passed through to the style reference column.</summary>
    [Parameter] public EventCallback<string> OnReveal { get; set; }

    /// <summary>Takes the author to the base prompt, passed through to the style reference column and the missing-style line.</summary>
    [Parameter] public EventCallback OnGoToBasePrompt { get; set; }

    /// <summary>The id of the missing-style line's InlineHint, also the DOM id of its message region.</summary>
    private string StyleMissingID => IDPrefix + "style-missing";

    /// <summary>The style reference that decides the hint and the attachment, or null when there is none.</summary>
    private ReferenceImageName? StyleReferenceName => StyleReferenceColumn.NameFor(MediaByID, Storyboard.BasePrompt);

    /// <summary>The workspace handle, read for the extra prompt lines.</summary>
    [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }

    /// <summary>The composed main prompt the editor, Copy and Send all share, passed to the handle for the Review's diff.</summary>
    private string Composed => PropPromptComposer.ComposeMain(
        Storyboard, Prop, StyleReferenceName, Handle?.ExtraPromptLines);

    /// <summary>The style reference attached to the prompt, in the order the hint names it, or nothing when there is none.</summary>
    private IReadOnlyList<ImagePromptReference> StyleReferences()
    {
        // An id that is not set, or that OnDisk returns null for, ends up as an empty list below,
        // never as a null entry.
        var style = ImagePromptReferences.OnDisk(MediaByID.Values, Storyboard.BasePrompt.StyleReferenceMediaItemID, "style reference");
        // Zero or one item. Send gets an empty list, not null, when there is no style reference.
        return style is null ? [] : [style];
    }

    /// <summary>The prefix for every DOM id this area renders.</summary>
    [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";

    /// <summary>The name of the prop, used in the Copy button's accessible name.</summary>
    [Parameter] public string Subject { get; set; } = "";

    /// <summary>The storyboard's media items by id, used to resolve the style reference.</summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();
}
