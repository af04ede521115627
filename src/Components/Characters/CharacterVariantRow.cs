/*
 * Renders the editor row for one character outfit: a reference image slot, text fields for the
 * outfit name and the prompt, and a Remove button that opens a confirmation dialog. Each keystroke
 * in either field is written straight into the shared Variant object, and the inherited Edited
 * handler then runs. Leaving a field runs the inherited Blur handler. Picking and clearing the
 * image go to the parent's callbacks unchanged. Removal takes two steps: the button only sets
 * _isRemoveOpen, and the dialog that appears on the next render is what finally calls OnRemove.
 */
using System;
using System.Threading.Tasks;
using TELTATRO.Data.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Forms;
using CharacterVariant = TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model.CharacterVariant;

namespace TELTATRO.VideoProducerContext.Blick.Components.Characters;

/**
 * <summary>Editor for one outfit of a character: its outfit name, its prompt, and
 * the reference image linked to it.</summary>
 * <remarks>
 * One outfit, one row. The name and the prompt are typed in directly, with the
 * usual commit on leaving the field. Picking and clearing the reference image
 * are passed up through <see cref="OnPickImage"/> and <see cref="OnClearImage"/>.
 * </remarks>
 */
public class CharacterVariantRow : BlurCommitEditor
{
    /**
     * <summary>
     * The outfit this row edits.
     * </summary>
     */
    [Parameter, EditorRequired]
    public CharacterVariant Variant { get; set; } = null!;

    /**
     * <summary>
     * The reference image linked to the outfit, or null when there is none yet.
     * </summary>
     */
    [Parameter]
    public MediaItem? Image { get; set; }

    /**
     * <summary>Raised when Remove is confirmed.</summary>
     */
    [Parameter]
    public EventCallback OnRemove { get; set; }

    /**
     * <summary>Element that receives focus once the removal is confirmed.</summary>
     */
    [Parameter]
    public string AfterRemoveFocusID { get; set; } = null!;

    /**
     * <summary>Name of the character, used in the image slot's label.</summary>
     */
    [Parameter]
    public string CharacterName { get; set; } = "";

    // Raised when the reference image slot asks for a picker.
    [Parameter]
    public EventCallback OnPickImage { get; set; }

    // Raised when the reference image slot asks to clear its image.
    [Parameter]
    public EventCallback OnClearImage { get; set; }

    /// <summary>
    /// True while the confirmation dialog is shown. The Remove button sets it, and it is cleared by
    /// Cancel or after OnRemove has finished.
    /// </summary>
    private bool _isRemoveOpen;

    /// <summary>
    /// Every element id in the row starts with this prefix, so the label "for" targets and the
    /// dialog's focus targets point at this row even when several rows share a page. For example,
    /// the fields end in "-outfit" and "-prompt", and the button ends in "-remove".
    /// </summary>
    private string Prefix => $"var-{Variant._id:N}-";

    /// <summary>
    /// Used only for labels and is never written back to Variant. For example, "  Winter coat "
    /// becomes "Winter coat", while null, empty or all-whitespace text becomes "unnamed".
    /// </summary>
    private string OutfitName => !string.IsNullOrWhiteSpace(Variant.Outfit)
        ? Variant.Outfit!.Trim()
        : "unnamed";

    /// <summary>
    /// Awaits the parent before clearing the flag, so the dialog stays rendered until OnRemove
    /// completes. If OnRemove throws, the next line is never reached and the flag stays true.
    /// </summary>
    private async Task ConfirmRemove()
    {
        // The parent performs the actual removal; this component changes no collection itself.
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }

    /**
     * <summary>
     * Renders the row. The whole row is a drop zone that accepts media, so an image
     * can be dropped straight onto it to become its reference image.
     * </summary>
     */
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        // The root div's data attributes mark the whole row as a drop target. The target accepts
        // media, is keyed by the variant's id, and carries a refusal message for drops that are
        // not images.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-variant");
        __builder.AddAttribute(2, "data-drag-zone", global::TELTATRO.VideoProducerContext.Blick.Forms.DragZones.Variant(((global::TELTATRO.Data.Core.PersistableEntityMinimal)Variant)._id));
        __builder.AddAttribute(3, "data-axis", "none");
        __builder.AddAttribute(4, "data-drag-accepts", "media");
        __builder.AddAttribute(5, "data-drag-refusal", "Reference images must be images");
        // The slot gets a fixed size of 96 and this row's Prefix, so its own ids share the row's
        // namespace.
        __builder.OpenComponent<global::TELTATRO.VideoProducerContext.Blick.Components.Media.ReferenceImageSlot>(6);
        __builder.AddComponentParameter(7, "Size", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(96));
        // If CharacterName is left at its default empty string, the label ends in "of " with
        // nothing after it.
        __builder.AddComponentParameter(8, "Label", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Image for the " + OutfitName + " outfit of " + CharacterName));
        // ReferenceID comes from the variant's own MediaItemID, while Image is the item the parent
        // resolved. The two are passed separately and the row does not check that they match.
        __builder.AddComponentParameter(9, "ReferenceID", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::System.Guid>>(Variant.MediaItemID));
        __builder.AddComponentParameter(10, "Image", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model.MediaItem?>(Image));
        __builder.AddComponentParameter(11, "IDPrefix", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Prefix));
        // Pick and clear are rewrapped with this component as the receiver and passed through to
        // the parent unchanged; the row does not change Variant.MediaItemID itself.
        __builder.AddComponentParameter(12, "OnPick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnPickImage)));
        __builder.AddComponentParameter(13, "OnClear", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnClearImage)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, "\n    ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "vp-variant-fields");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "vp-field");
        __builder.OpenElement(19, "label");
        __builder.AddAttribute(20, "for", Prefix + "outfit");
        __builder.AddContent(21, "Outfit");
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n            ");
        __builder.OpenElement(23, "input");
        __builder.AddAttribute(24, "id", Prefix + "outfit");
        __builder.AddAttribute(25, "class", "vp-input");
        __builder.AddAttribute(26, "type", "text");
        // Blur is inherited from BlurCommitEditor and runs when focus leaves the field.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(27, "onblur", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, Blur));
        __builder.AddAttribute(28, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Variant.Outfit));
        // Each input event assigns the new text straight to Variant.Outfit, which changes the
        // object the parent passed in, and then awaits the inherited Edited handler.
        __builder.AddAttribute(29, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value =>
        {
            Variant.Outfit = __value;
            return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Edited);
        }, Variant.Outfit), Variant.Outfit));
        // Tells the renderer that the browser already updates "value" through the input event, so
        // a re-render does not overwrite what the user is typing.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n        ");
        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", "vp-field");
        __builder.OpenElement(33, "div");
        __builder.AddAttribute(34, "class", "vp-label-row");
        __builder.OpenElement(35, "label");
        __builder.AddAttribute(36, "for", Prefix + "prompt");
        __builder.AddContent(37, "Prompt");
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\n                ");
        // Text is passed as a delegate, so the button reads Variant.Prompt when it is used rather
        // than when the row was last rendered. It therefore copies the latest typed prompt.
        __builder.OpenComponent<global::TELTATRO.VideoProducerContext.Blick.Components.CopyButton>(39);
        __builder.AddComponentParameter(40, "Text", (object)(global::System.Func<string>)(() => Variant.Prompt));
        __builder.AddComponentParameter(41, "AccessibleName", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Copy the prompt for the " + OutfitName + " outfit"));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\n            ");
        // The prompt textarea follows the same pattern as the outfit input: live writes to
        // Variant.Prompt, Edited on every input, and Blur on leaving the field.
        __builder.OpenElement(43, "textarea");
        __builder.AddAttribute(44, "id", Prefix + "prompt");
        __builder.AddAttribute(45, "class", "vp-input vp-textarea");
        __builder.AddAttribute(46, "rows", "4");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(47, "onblur", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, Blur));
        __builder.AddAttribute(48, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Variant.Prompt));
        __builder.AddAttribute(49, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<System.String>(__value =>
        {
            Variant.Prompt = __value;
            return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Edited);
        }, Variant.Prompt), Variant.Prompt));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\n    ");
        // type="button" keeps a click from submitting any form that contains the row.
        __builder.OpenElement(51, "button");
        __builder.AddAttribute(52, "type", "button");
        __builder.AddAttribute(53, "id", Prefix + "remove");
        __builder.AddAttribute(54, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        __builder.AddAttribute(55, "aria-label", "Remove the " + OutfitName + " outfit");
        // The click only opens the dialog; nothing is removed until OnConfirm fires.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(56, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => {
            _isRemoveOpen = true;
        }));
        __builder.AddContent(57, "Remove");
        __builder.CloseElement();
        __builder.CloseElement();
        // The dialog exists in the render tree only while the flag is set, so closing it removes
        // it entirely.
        if (_isRemoveOpen) {
            __builder.OpenComponent<global::TELTATRO.VideoProducerContext.Blick.Components.ConfirmDialog>(58);
            __builder.AddComponentParameter(59, "Title", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Remove the " + OutfitName + " outfit?"));
            __builder.AddComponentParameter(60, "ConfirmLabel", "Remove outfit");
            __builder.AddComponentParameter(61, "IsDestructive", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // On cancel, focus goes back to this row's own Remove button, found through its
            // prefixed id.
            __builder.AddComponentParameter(62, "ReturnFocusID", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Prefix + "remove"));
            // On confirm, focus goes to an id the parent supplies, since this row's button may no
            // longer exist once the outfit is removed.
            __builder.AddComponentParameter(63, "ConfirmedFocusID", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AfterRemoveFocusID));
            __builder.AddComponentParameter(64, "OnConfirm", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ConfirmRemove)));
            // Cancel only clears the flag and never calls OnRemove.
            __builder.AddComponentParameter(65, "OnCancel", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => {
                _isRemoveOpen = false;
            })));
            // The message is passed as a render fragment rather than a plain string parameter.
            __builder.AddAttribute(66, "Message", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(67, "Its prompt is removed from this character. The image file stays in the folder.");
            }
            ));
            __builder.CloseComponent();
        }
    }
}
