using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Characters;

// The outfit name field and Remove button of a non-default outfit. The
// name commits once on blur (BlurCommitEditor), so no save button; the
// remove asks first.
public class CharacterOutfitFields : BlurCommitEditor
{
    [Parameter, EditorRequired]
    public CharacterVariant Variant { get; set; } = null!;

    /// <summary>
    /// Used only in the remove button's label and the dialog title. The edited text is
    /// Variant.Outfit.
    /// </summary>
    [Parameter]
    public string OutfitName { get; set; } = "";

    // Fires once the removal is confirmed; the host deletes the variant.
    [Parameter]
    public EventCallback OnRemove { get; set; }

    [Parameter]
    public string AfterRemoveFocusID { get; set; } = null!;

    private bool _isRemoveOpen;

    // Element-id prefix unique to this variant. Two of one character's variants
    // shown side by side would otherwise share the same prefix → the same field
    // and button ids; `getElementById` ignores all but the first match, breaking
    // the remove-confirm return-focus handoff.
    private string Prefix => $"var-{Variant._id:N}-";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the diff can match frames across renders. Keep
        // them unique and increasing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-outfit-fields");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-field");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "for", Prefix + "outfit");
        builder.AddContent(6, "Outfit");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "id", Prefix + "outfit");
        builder.AddAttribute(10, "class", "vp-input");
        builder.AddAttribute(11, "type", "text");
        builder.AddAttribute(12, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(13, "value", BindConverter.FormatValue(Variant.Outfit));
        // Each keystroke writes straight into the variant. The commit to storage is left to the
        // blur handler above.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Variant.Outfit = value;
            await Edited();
        }, Variant.Outfit));
        // Marks "value" as the attribute the browser changes on input, so the renderer keeps the
        // typed text in step with Variant.Outfit while diffing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n    ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "id", Prefix + "remove");
        builder.AddAttribute(19, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        builder.AddAttribute(20, "aria-label", "Remove " + OutfitName);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isRemoveOpen = true));
        builder.AddContent(22, "Remove outfit");
        builder.CloseElement();

        builder.CloseElement();

        // The dialog exists in the tree only while a removal is pending.
        if (_isRemoveOpen)
        {
            builder.OpenComponent<ConfirmDialog>(23);
            builder.AddComponentParameter(24, "Title", "Remove " + OutfitName + "?");
            builder.AddComponentParameter(25, "ConfirmLabel", "Remove outfit");
            builder.AddComponentParameter(26, "IsDestructive", true);
            builder.AddComponentParameter(27, "ReturnFocusID", Prefix + "remove");
            // Cancel returns focus to this variant's remove button, but a confirmed removal sends
            // it to AfterRemoveFocusID instead.
            builder.AddComponentParameter(28, "ConfirmedFocusID", AfterRemoveFocusID);
            builder.AddComponentParameter(29, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
            builder.AddComponentParameter(30, "OnCancel", EventCallback.Factory.Create(this, () => _isRemoveOpen = false));
            builder.AddAttribute(31, "Message", (RenderFragment)(message =>
                message.AddContent(32, "Its prompt is removed from this character. The image file stays in the folder.")));
            builder.CloseComponent();
        }
    }

    private async Task ConfirmRemove()
    {
        // The dialog closes only after the host's removal finishes. If OnRemove throws, it stays
        // open.
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }
}
