/*
 * Renders one character's card by hand into a render tree: a header with the title and the
 * make-current and remove buttons, a reference image slot, three text fields, one row per outfit
 * variant, an add-outfit form, and a confirmation dialog while removal is pending. The text fields
 * write straight into the passed Sheet and then call the inherited Edited and Blur members, so the
 * base class decides when an edit is committed. All other actions go out through the EventCallback
 * parameters, which leaves the parent to change the storyboard. The only local state is whether
 * the remove dialog is open and the pending outfit name.
 */
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Characters;

// One character on the sheets page. The name, description and three-panel
// prompt fields report every keystroke as an edit and commit when the field
// is left. Outfit variants are edited in their own rows; removing the whole
// character asks for confirmation first.
public class CharacterSheetCard : BlurCommitEditor
{
    /// <summary>
    /// Set by the Remove button and cleared on cancel or after OnRemove completes. While it is
    /// true, the dialog renders after the article.
    /// </summary>
    private bool _isRemoveOpen;
    /// <summary>
    /// Text of the add-outfit input. The binder keeps it between renders, and AddVariant empties it
    /// before passing the trimmed name on.
    /// </summary>
    private string _newOutfit = "";

    /// <summary>
    /// The input handlers assign into this sheet's Name, Description and PanelPrompt directly. Its
    /// id also makes up Prefix.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public CharacterSheet Sheet { get; set; } = default!;

    [Parameter]
    public bool IsCurrent { get; set; }

    [Parameter]
    public MediaItem? ReferenceImage { get; set; }

    /// <summary>
    /// Read by ImageFor to find each variant's image. The empty default lets lookups run without a
    /// null check.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    [Parameter]
    public EventCallback OnMakeCurrent { get; set; }

    [Parameter]
    public EventCallback OnRemove { get; set; }

    [Parameter]
    public EventCallback OnPickReference { get; set; }

    [Parameter]
    public EventCallback OnClearReference { get; set; }

    [Parameter]
    public EventCallback<string> OnAddVariant { get; set; }

    [Parameter]
    public EventCallback<Guid> OnRemoveVariant { get; set; }

    [Parameter]
    public EventCallback<Guid> OnPickVariantImage { get; set; }

    [Parameter]
    public EventCallback<Guid> OnClearVariantImage { get; set; }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens, giving ids such as
    /// "ch-&lt;32 hex&gt;-name". These keep label, aria and focus-return ids unique when several
    /// cards share the page.
    /// </summary>
    private string Prefix => "ch-" + Sheet._id.ToString("N") + "-";

    /// <summary>
    /// A null, empty or blank name shows the fallback text, so titles, aria labels and the dialog
    /// title never read "Remove ".
    /// </summary>
    private string DisplayName =>
        !string.IsNullOrWhiteSpace(Sheet.Name) ? Sheet.Name.Trim() : "Unnamed character";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "vp-sheet-card" + (IsCurrent ? " is-current" : ""));
        builder.AddAttribute(2, "aria-labelledby", Prefix + "title");
        // Marks the whole article with this sheet's drag-zone key, the kind of item it takes, and
        // the text shown when a drop is refused.
        builder.AddAttribute(3, "data-drag-zone", DragZones.Character(Sheet._id));
        builder.AddAttribute(4, "data-axis", "none");
        builder.AddAttribute(5, "data-drag-accepts", "media");
        builder.AddAttribute(6, "data-drag-refusal", "Reference images must be images");
        // focusin bubbles, so focusing any field or button inside the card asks the parent to make
        // it current. MakeCurrent does nothing when the card already is current, so repeated focus
        // moves stay quiet.
        builder.AddAttribute(7, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, MakeCurrent));

        BuildHead(builder);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "vp-sheet-card-body");
        BuildReferenceSlot(builder);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "vp-sheet-fields");
        BuildFields(builder);
        BuildVariants(builder);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The dialog is a sibling after the article, not inside it, and exists only while the flag
        // is set.
        if (_isRemoveOpen)
        {
            BuildRemoveDialog(builder);
        }
    }

    private void BuildHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-sheet-card-head");
        // Clicks inside the head, including those on its buttons, bubble to this handler as well.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MakeCurrent));

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "id", Prefix + "title");
        builder.AddAttribute(5, "class", "vp-sheet-card-title");
        builder.AddContent(6, DisplayName);
        builder.CloseElement();

        // The current card shows a plain tag in place of the button, since making it current again
        // would do nothing.
        if (IsCurrent)
        {
            builder.AddMarkupContent(7, "<span class=\"vp-sheet-current-tag\">Current</span>");
        }
        else
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(11, "aria-label", "Make " + DisplayName + " current");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MakeCurrent));
            builder.AddContent(13, "Make current");
            builder.CloseElement();
        }

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "id", Prefix + "remove");
        builder.AddAttribute(17, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        builder.AddAttribute(18, "aria-label", "Remove " + DisplayName);
        // This only opens the confirmation. Nothing is removed until ConfirmRemove runs.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isRemoveOpen = true; }));
        builder.AddContent(20, "Remove");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildReferenceSlot(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-sheet-slot");

        builder.OpenComponent<ReferenceImageSlot>(2);
        builder.AddComponentParameter(3, "Size", 160);
        builder.AddComponentParameter(4, "Label", "Reference image for " + DisplayName);
        // The slot gets the stored id and the resolved image separately. The parent resolves
        // ReferenceImage; this card does not look it up in MediaByID.
        builder.AddComponentParameter(5, "ReferenceID", Sheet.ReferenceMediaItemID);
        builder.AddComponentParameter(6, "Image", ReferenceImage);
        builder.AddComponentParameter(7, "IDPrefix", Prefix);
        builder.AddComponentParameter(8, "OnPick", EventCallback.Factory.Create(this, OnPickReference));
        builder.AddComponentParameter(9, "OnClear", EventCallback.Factory.Create(this, OnClearReference));
        builder.CloseComponent();

        builder.AddMarkupContent(10, "<p class=\"vp-hint\">Drop an image tile here, pick one, or use a tile's menu: Use as character image.</p>");

        builder.CloseElement();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", Prefix + "name");
        builder.AddContent(4, "Name");
        builder.CloseElement();
        // Each text field follows the same pattern: oninput assigns every keystroke through
        // BindEdited, and onblur calls the inherited Blur to commit.
        // SetUpdatesAttributeName("value") tells the renderer that oninput updates value, so it
        // keeps the DOM value in step rather than overwriting what is being typed.
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", Prefix + "name");
        builder.AddAttribute(7, "class", "vp-input");
        builder.AddAttribute(8, "type", "text");
        builder.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(10, "value", BindConverter.FormatValue(Sheet.Name));
        builder.AddAttribute(11, "oninput", BindEdited(value => Sheet.Name = value, Sheet.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "vp-field");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "for", Prefix + "description");
        builder.AddContent(16, "Description");
        builder.CloseElement();
        builder.OpenElement(17, "textarea");
        builder.AddAttribute(18, "id", Prefix + "description");
        builder.AddAttribute(19, "class", "vp-input vp-textarea");
        builder.AddAttribute(20, "rows", "3");
        builder.AddAttribute(21, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(22, "value", BindConverter.FormatValue(Sheet.Description));
        builder.AddAttribute(23, "oninput", BindEdited(value => Sheet.Description = value, Sheet.Description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "vp-field");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "vp-label-row");
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "for", Prefix + "panel");
        builder.AddContent(30, "Three-panel prompt");
        builder.CloseElement();
        builder.OpenComponent<CopyButton>(31);
        // A Func is passed rather than the string, so the copy reads PanelPrompt when clicked and
        // picks up edits made since the last render.
        builder.AddComponentParameter(32, "Text", (Func<string>)(() => Sheet.PanelPrompt));
        builder.AddComponentParameter(33, "AccessibleName", "Copy the three-panel prompt for " + DisplayName);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(34, "textarea");
        builder.AddAttribute(35, "id", Prefix + "panel");
        builder.AddAttribute(36, "class", "vp-input vp-textarea");
        builder.AddAttribute(37, "rows", "6");
        builder.AddAttribute(38, "aria-describedby", Prefix + "panel-hint");
        builder.AddAttribute(39, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(40, "value", BindConverter.FormatValue(Sheet.PanelPrompt));
        builder.AddAttribute(41, "oninput", BindEdited(value => Sheet.PanelPrompt = value, Sheet.PanelPrompt));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(42, "p");
        builder.AddAttribute(43, "id", Prefix + "panel-hint");
        builder.AddAttribute(44, "class", "vp-hint");
        builder.AddContent(45, "Pre-filled from the house template: headless full body front, full body back, chest-up face front, gray background. Fill in the look, clothes, age, height, build, hair, nose, facial hair, eye colour and scars.");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildVariants(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "vp-variants");
        builder.AddAttribute(2, "aria-labelledby", Prefix + "variants-h");

        builder.OpenElement(3, "h4");
        builder.AddAttribute(4, "id", Prefix + "variants-h");
        builder.AddAttribute(5, "class", "vp-variants-title");
        builder.AddContent(6, "Outfit variants");
        builder.CloseElement();

        // The list is left out when there are no variants, but the add form below always renders.
        if (Sheet.Variants.Count > 0)
        {
            builder.OpenElement(7, "ul");
            builder.AddAttribute(8, "class", "vp-variant-list");
            foreach (var variant in Sheet.Variants)
            {
                builder.OpenElement(9, "li");
                // Keying by variant id keeps each row component tied to its variant when others
                // are added or removed, rather than being matched by position.
                builder.SetKey(variant._id);
                builder.OpenComponent<CharacterVariantRow>(10);
                builder.AddComponentParameter(11, "Variant", variant);
                builder.AddComponentParameter(12, "CharacterName", DisplayName);
                // Focus moves to the new-outfit input after a row is removed. That input always
                // renders, so focus always has a target.
                builder.AddComponentParameter(13, "AfterRemoveFocusID", Prefix + "new-outfit");
                builder.AddComponentParameter(14, "Image", ImageFor(variant.MediaItemID));
                // Rows report their own edits through the base class's OnChanged and OnCommitNow,
                // so they are committed the same way as this card's fields.
                builder.AddComponentParameter(15, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                builder.AddComponentParameter(16, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
                // Each lambda captures this iteration's variant, because the foreach variable is
                // fresh per iteration. A row's remove and image actions therefore always carry its
                // own id.
                builder.AddComponentParameter(17, "OnRemove", EventCallback.Factory.Create(this, () => OnRemoveVariant.InvokeAsync(variant._id)));
                builder.AddComponentParameter(18, "OnPickImage", EventCallback.Factory.Create(this, () => OnPickVariantImage.InvokeAsync(variant._id)));
                builder.AddComponentParameter(19, "OnClearImage", EventCallback.Factory.Create(this, () => OnClearVariantImage.InvokeAsync(variant._id)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(20, "form");
        builder.AddAttribute(21, "class", "vp-variant-add");
        builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddVariant));
        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "for", Prefix + "new-outfit");
        builder.AddAttribute(25, "class", "vp-visually-hidden");
        builder.AddContent(26, "New outfit name");
        builder.CloseElement();
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "id", Prefix + "new-outfit");
        builder.AddAttribute(29, "class", "vp-input");
        builder.AddAttribute(30, "type", "text");
        builder.AddAttribute(31, "placeholder", "Outfit, such as Hi-vis");
        builder.AddAttribute(32, "autocomplete", "off");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(_newOutfit));
        builder.AddAttribute(34, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { _newOutfit = value; }, _newOutfit));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "submit");
        builder.AddAttribute(37, "class", "vp-btn vp-btn-tiny");
        // The button stays disabled while the pending name is blank. AddVariant still rechecks the
        // trimmed value.
        builder.AddAttribute(38, "disabled", string.IsNullOrWhiteSpace(_newOutfit));
        builder.AddContent(39, "Add outfit variant");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildRemoveDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "Title", "Remove " + DisplayName + "?");
        builder.AddComponentParameter(2, "ConfirmLabel", "Remove character");
        builder.AddComponentParameter(3, "IsDestructive", true);
        builder.AddComponentParameter(4, "ReturnFocusID", Prefix + "remove");
        builder.AddComponentParameter(5, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
        builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, () => { _isRemoveOpen = false; }));
        // The count is read when the dialog renders. For example, with two variants it reads "The
        // character sheet and its 2 outfit variants are removed…".
        builder.AddComponentParameter(7, "Message", (RenderFragment)(message =>
        {
            message.AddContent(0, "The character sheet and its ");
            message.AddContent(1, Sheet.Variants.Count);
            message.AddContent(2, " outfit variants are removed from this storyboard. Images in the folder are untouched.");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps an assignment so that each input event first stores the new string into the sheet and
    /// then awaits Edited. The order matters: Edited sees the updated value only because assign
    /// runs first.
    /// </summary>
    private EventCallback<ChangeEventArgs> BindEdited(Action<string> assign, string current)
    {
        return EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            assign(value);
            await Edited();
        }, current);
    }

    /// <summary>
    /// Returns null for a variant with no image id, or with an id absent from MediaByID, so the row
    /// shows no image in either case.
    /// </summary>
    private MediaItem? ImageFor(Guid? id)
    {
        return id is Guid guid && MediaByID.TryGetValue(guid, out var item)
            ? item
            : null;
    }

    /// <summary>
    /// Returns a completed task when already current, so focus and click events do not call the
    /// parent again for a card that is already selected.
    /// </summary>
    private Task MakeCurrent()
    {
        return IsCurrent ? Task.CompletedTask : OnMakeCurrent.InvokeAsync();
    }

    /// <summary>
    /// Trims the input, so "  Hi-vis " is sent as "Hi-vis". A name that is empty after trimming is
    /// ignored. The field is cleared before awaiting the parent, so the next render shows an empty
    /// input with the button disabled.
    /// </summary>
    private async Task AddVariant()
    {
        var outfit = _newOutfit.Trim();
        if (outfit.Length == 0)
        {
            return;
        }

        _newOutfit = "";
        await OnAddVariant.InvokeAsync(outfit);
    }

    /// <summary>
    /// The dialog closes only after the parent's removal finishes. If OnRemove throws, the flag
    /// stays set and the dialog stays open.
    /// </summary>
    private async Task ConfirmRemove()
    {
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }
}
