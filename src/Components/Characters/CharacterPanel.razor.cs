/*
 * Edits one character sheet of a storyboard as a Blazor component whose render tree is built by
 * hand. A chip bar chooses between the character's main sheet and one of its outfit variants, and
 * the open sheet's image and prompt follow that choice. Name, story notes and accent edits write
 * straight into the Sheet parameter and then call the inherited Edited, Commit or Blur. Adding or
 * removing outfits, picking images and removing the character are handed to the parent through
 * EventCallback parameters. A focus request is queued in a field and carried out after the next
 * render through the injected script.
 */
using TELTATRO.VideoProducerContext.Blick.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.JSInterop;
using RenderTreeBuilder = Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder;

namespace TELTATRO.VideoProducerContext.Blick.Components.Characters;


/// <summary>One character editor, inside its disclosure.</summary>
/// <remarks>
/// The sheet image, the outfits and the prompt are open on sight, with the
/// accent behind More and Remove beneath it; the prompt sits beneath the image
/// it describes.
///
/// Outfits are sheets of their own. Picking an outfit's chip opens that
/// sheet's image and prompt; Main goes back to the character's own sheet. A
/// newly added outfit opens at once, and focus goes back to the new-outfit
/// field.
/// </remarks>
public class CharacterPanel : BlurCommitEditor
{
    /// <summary>
    /// One hint string, shared by the outfit branch and the main branch of the open sheet.
    /// </summary>
    const string DropHint = "Drop an image tile here, pick one, or use a tile's menu: Use as 3-panel sheet.";

    /// <summary>
    /// Text of the new-outfit input, updated on each keystroke. It is trimmed when the form is
    /// submitted and reset to empty only after a variant is actually built.
    /// </summary>
    private string _newOutfit = "";
    /// <summary>
    /// While true, the confirm dialog is rendered after the record body. The Remove button sets it;
    /// cancelling or a completed removal clears it.
    /// </summary>
    private bool _isRemoveOpen;
    /// <summary>
    /// Mirrors the More toggle. The accent fields are only in the render tree while it is true, so
    /// they have no state of their own while closed.
    /// </summary>
    private bool _isMoreOpen;

    // Which outfit sheet is open; null is the character's main sheet.
    private Guid? _selectedVariantID;

    /// <summary>
    /// Element id to focus after the next render. OnAfterRenderAsync clears it, so each request is
    /// used once.
    /// </summary>
    private string? _focusAfterRender;

    /// <summary>
    /// Used here only to pass down to the prompt area.
    /// </summary>
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = null!;
    /// <summary>
    /// Edited in place: name, description and accent fields assign to it directly before the
    /// inherited Edited or Commit is called.
    /// </summary>
    [Parameter, EditorRequired] public CharacterSheet Sheet { get; set; } = null!;
    /// <summary>
    /// Outfit images are looked up here by media id, and the map is also passed to the prompt area.
    /// The empty default makes lookups return null instead of failing when the parent passes
    /// nothing.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();
    /// <summary>
    /// The main sheet's image comes in ready-made from the parent, unlike outfit images, which
    /// ImageFor resolves from MediaByID.
    /// </summary>
    [Parameter] public MediaItem? ReferenceImage { get; set; }

    /// <summary>
    /// Raised only from ConfirmRemove, that is after the user confirms in the dialog.
    /// </summary>
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnPickReference { get; set; }
    [Parameter] public EventCallback OnClearReference { get; set; }
    /// <summary>
    /// Receives a variant built by AddVariant with a fresh id. This component does not put it into
    /// Sheet.Variants itself.
    /// </summary>
    [Parameter] public EventCallback<CharacterVariant> OnAddVariant { get; set; }
    /// <summary>
    /// Raised through RemoveVariant, which also drops the local selection when the removed outfit
    /// was the open one.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnRemoveVariant { get; set; }
    /// <summary>
    /// Carries the id of the outfit whose image is to be picked; the main sheet uses
    /// OnPickReference, which has no argument.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnPickVariantImage { get; set; }
    [Parameter] public EventCallback<Guid> OnClearVariantImage { get; set; }
    /// <summary>
    /// Passed through unchanged to the prompt area, as are the other callbacks down to
    /// OnClearSheetSource.
    /// </summary>
    [Parameter] public EventCallback<string> OnReveal { get; set; }
    [Parameter] public EventCallback OnGoToBasePrompt { get; set; }
    [Parameter] public EventCallback OnPickStarter { get; set; }
    [Parameter] public EventCallback OnClearStarter { get; set; }
    [Parameter] public EventCallback<Guid> OnGoToCharacter { get; set; }
    [Parameter] public EventCallback<Guid> OnSetSheetSource { get; set; }
    [Parameter] public EventCallback OnClearSheetSource { get; set; }

    // Field ids and ARIA ids are named by the sheet's GUID, not by position,
    // so reordering doesn't move them to another character.
    string Prefix => $"ch-{Sheet._id:N}-";

    /// <summary>
    /// Outfit ids use the variant's own GUID with a separate "var-" start, so an outfit sheet's
    /// field ids never collide with the main sheet's "ch-" ids. The N format gives 32 hex digits
    /// with no hyphens.
    /// </summary>
    private static string VariantPrefix(CharacterVariant variant) => $"var-{variant._id:N}-";

    /// <summary>
    /// Used in every visible label and ARIA label of this panel, and as the subject of the main
    /// sheet's prompt and takes.
    /// </summary>
    string DisplayName => CharacterNames.Of(Sheet);

    /// <summary>
    /// One id shared by the colour field's hint and the clothing input's aria-describedby. Only one
    /// of the two hint paragraphs is ever rendered, so the id stays unique.
    /// </summary>
    string AccentHintID => Prefix + "accent-hint";

    /// <summary>
    /// With no accent object yet, Behind is reported, so the Behind radio shows as checked before
    /// anything is chosen.
    /// </summary>
    AccentPlacement Placement => Sheet.Accent?.Placement ?? AccentPlacement.Behind;

    /// <summary>
    /// True only when Clothing is chosen and the item text is null, empty or whitespace. A Behind
    /// placement with a blank item is not counted as missing.
    /// </summary>
    bool IsClothingItemMissing =>
        Placement == AccentPlacement.Clothing
        && string.IsNullOrWhiteSpace(Sheet.Accent?.Clothing);


    /// <summary>The outfit sheet whose prompt is open, or null for the main sheet.</summary>
    private CharacterVariant? SelectedVariant =>
        _selectedVariantID is { } id
            ? Sheet.Variants.FirstOrDefault(variant => variant._id == id)
            : null;

    /// <summary>
    /// Sequence numbers are fixed literals. The outfit and main branches use separate ranges (49
    /// onwards and 72 onwards), so the diff treats them as different frames rather than one
    /// component with changed parameters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Closed just before the confirm dialog, so the dialog is rendered outside the record
        // body.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-record-body");

        // The sheet chips and the field that adds an outfit.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-sheet-chips");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vp-chip-bar");
        builder.AddAttribute(6, "role", "group");
        builder.AddAttribute(7, "aria-label", "Sheets for " + DisplayName);

        // The Main chip counts as pressed whenever SelectedVariant is null, which also covers a
        // selected id that no longer matches any variant.
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "id", Prefix + "sheet-main");
        builder.AddAttribute(11, "class", "vp-chip");
        builder.AddAttribute(12, "aria-pressed", SelectedVariant == null ? "true" : "false");
        // The chip is also a drop target for media, in the same character zone as the main
        // RecordSheet.
        builder.AddAttribute(13, "data-drag-zone", DragZones.Character(Sheet._id));
        builder.AddAttribute(14, "data-axis", "none");
        builder.AddAttribute(15, "data-drag-accepts", "media");
        builder.AddAttribute(16, "data-drag-refusal", "Reference images must be images");
        // Only changes the selection; unlike GoToMain, it queues no focus move.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedVariantID = null));
        builder.AddContent(18, "Main");
        builder.CloseElement();

        // Every chip reuses sequence numbers 19 to 29, and SetKey on the variant id tells the diff
        // which chip is which when variants are added, removed or reordered.
        foreach (CharacterVariant variant in Sheet.Variants)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "id", VariantPrefix(variant) + "chip");
            builder.AddAttribute(22, "class", "vp-chip");
            // With no outfit open, SelectedVariant?._id is null and the comparison is false for
            // every chip.
            builder.AddAttribute(23, "aria-pressed", variant._id == SelectedVariant?._id ? "true" : "false");
            builder.AddAttribute(24, "data-drag-zone", DragZones.Variant(variant._id));
            builder.AddAttribute(25, "data-axis", "none");
            builder.AddAttribute(26, "data-drag-accepts", "media");
            builder.AddAttribute(27, "data-drag-refusal", "Reference images must be images");
            // Each iteration's variant is a fresh variable, so every chip's handler selects its
            // own outfit.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedVariantID = variant._id));
            builder.SetKey(variant._id);
            builder.AddContent(29, CharacterNames.Outfit(DisplayName, variant));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        // Submitting, by Enter in the input or by the submit button, runs AddVariant.
        builder.OpenElement(31, "form");
        builder.AddAttribute(32, "class", "vp-variant-add");
        builder.AddAttribute(33, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddVariant));
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "for", Prefix + "new-outfit");
        builder.AddAttribute(36, "class", "vp-visually-hidden");
        builder.AddContent(37, "New outfit name");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n            ");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "id", Prefix + "new-outfit");
        builder.AddAttribute(41, "class", "vp-input");
        builder.AddAttribute(42, "type", "text");
        builder.AddAttribute(43, "placeholder", "Outfit, such as Hi-vis");
        builder.AddAttribute(44, "autocomplete", "off");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(_newOutfit));
        // Only the local field changes here; Edited is not called because the outfit is not part
        // of the sheet until it is added.
        builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => _newOutfit = value!, _newOutfit));
        // Lets the binder keep the value attribute in step with what the browser already shows.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n            ");
        builder.AddMarkupContent(48, "<button type=\"submit\" class=\"vp-btn vp-btn-tiny\">Add outfit variant</button>");
        builder.CloseElement();
        builder.CloseElement();

        // The open sheet: an outfit's own, or the character's main one.
        CharacterVariant? selected = SelectedVariant;
        // selected is non-null only while the chosen id still matches a variant in Sheet.Variants;
        // otherwise the main sheet is shown.
        if (selected != null)
        {
            string outfitName = CharacterNames.Outfit(DisplayName, selected);

            builder.OpenComponent<RecordSheet>(49);
            builder.AddComponentParameter(50, "IDPrefix", VariantPrefix(selected));
            builder.AddComponentParameter(51, "Label", "3-panel sheet for " + outfitName);
            builder.AddComponentParameter(52, "DragZone", DragZones.Variant(selected._id));
            builder.AddComponentParameter(53, "ReferenceID", selected.MediaItemID);
            // The image resolves to null when the outfit has no media id or the id is not in
            // MediaByID, for example before the map includes a newly picked item.
            builder.AddComponentParameter(54, "Image", ImageFor(selected.MediaItemID));
            builder.AddComponentParameter(55, "PromptLabel", "Prompt");
            builder.AddComponentParameter(56, "PromptArea", PromptAreaFor(selected, outfitName));
            builder.AddComponentParameter(57, "DropHint", DropHint);
            builder.AddComponentParameter(58, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(59, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
            // Takes are filed against the outfit's id under the variant kind, not against the
            // character.
            builder.AddComponentParameter(60, "TakeTarget", new TakeTarget(TakeTargetKind.Variant, selected._id));
            builder.AddComponentParameter(61, "TakesSubject", outfitName);
            // The handlers capture this render's selected local, so they always act on the outfit
            // shown when they were built.
            builder.AddComponentParameter(62, "OnPick", EventCallback.Factory.Create(this, () => OnPickVariantImage.InvokeAsync(selected._id)));
            builder.AddComponentParameter(63, "OnClear", EventCallback.Factory.Create(this, () => OnClearVariantImage.InvokeAsync(selected._id)));
            // Keyed by the outfit id, so switching from one outfit to another gives a new
            // RecordSheet instance rather than reusing the previous one's state.
            builder.SetKey(selected._id);
            builder.CloseComponent();
            builder.AddMarkupContent(64, "\n        ");

            // Rendered only for an outfit. After that outfit is removed, focus goes to the
            // new-outfit input, which is still on screen once the panel falls back to Main.
            builder.OpenComponent<CharacterOutfitFields>(65);
            builder.AddComponentParameter(66, "Variant", selected);
            builder.AddComponentParameter(67, "OutfitName", outfitName);
            builder.AddComponentParameter(68, "AfterRemoveFocusID", Prefix + "new-outfit");
            builder.AddComponentParameter(69, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(70, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
            // Routed through RemoveVariant rather than straight to the parent, so the local
            // selection is cleared as well.
            builder.AddComponentParameter(71, "OnRemove", EventCallback.Factory.Create(this, () => RemoveVariant(selected._id)));
            builder.CloseComponent();
        }
        else
        {
            // The main sheet's prefix is the plain character prefix; the outfit branch uses
            // VariantPrefix instead.
            builder.OpenComponent<RecordSheet>(72);
            builder.AddComponentParameter(73, "IDPrefix", Prefix);
            builder.AddComponentParameter(74, "Label", "3-panel sheet for " + DisplayName);
            builder.AddComponentParameter(75, "DragZone", DragZones.Character(Sheet._id));
            builder.AddComponentParameter(76, "ReferenceID", Sheet.ReferenceMediaItemID);
            builder.AddComponentParameter(77, "Image", ReferenceImage);
            builder.AddComponentParameter(78, "PromptLabel", "Three-panel prompt");
            builder.AddComponentParameter(79, "PromptArea", PromptAreaFor(null, DisplayName));
            builder.AddComponentParameter(80, "DropHint", DropHint);
            builder.AddComponentParameter(81, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(82, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
            builder.AddComponentParameter(83, "TakeTarget", new TakeTarget(TakeTargetKind.Character, Sheet._id));
            builder.AddComponentParameter(84, "TakesSubject", DisplayName);
            // Passed straight through: the main sheet's pick and clear take no id, unlike the
            // outfit callbacks.
            builder.AddComponentParameter(85, "OnPick", EventCallback.Factory.Create(this, OnPickReference));
            builder.AddComponentParameter(86, "OnClear", EventCallback.Factory.Create(this, OnClearReference));
            // Keyed by the character id, distinct from any outfit key, so going back to Main also
            // gives a new instance.
            builder.SetKey(Sheet._id);
            builder.CloseComponent();
        }

        // Name and story notes.
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "vp-field");
        builder.OpenElement(89, "label");
        builder.AddAttribute(90, "for", Prefix + "name");
        builder.AddContent(91, "Name");
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n        ");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "id", Prefix + "name");
        builder.AddAttribute(95, "class", "vp-input");
        builder.AddAttribute(96, "type", "text");
        // Blur on leaving the field is inherited; typing only calls Edited.
        builder.AddAttribute(97, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(98, "value", BindConverter.FormatValue(Sheet.Name));
        // Each keystroke writes the name into the sheet, then Edited is returned so the binder
        // awaits it.
        builder.AddAttribute(99, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Sheet.Name = value!;
            return Edited();
        }, Sheet.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n    ");

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "vp-field");
        builder.OpenElement(103, "label");
        builder.AddAttribute(104, "for", Prefix + "description");
        builder.AddContent(105, "Story notes ");
        builder.AddMarkupContent(106, "<span class=\"vp-label-required\">· never sent to the image tool</span>");
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n        ");
        builder.OpenElement(108, "textarea");
        builder.AddAttribute(109, "id", Prefix + "description");
        builder.AddAttribute(110, "class", "vp-input vp-textarea");
        builder.AddAttribute(111, "rows", "3");
        builder.AddAttribute(112, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(113, "value", BindConverter.FormatValue(Sheet.Description));
        // Same pattern as the name field: the description is written on each keystroke, and Blur
        // runs on leaving.
        builder.AddAttribute(114, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Sheet.Description = value!;
            return Edited();
        }, Sheet.Description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, "\n    ");

        // More: the accent colour and where it goes.
        builder.OpenElement(116, "div");
        // Two-way: the toggle reports its new state through IsOpenChanged, which stores it in
        // _isMoreOpen.
        builder.OpenComponent<RecordToggle>(117);
        builder.AddComponentParameter(118, "IDPrefix", Prefix + "more");
        builder.AddComponentParameter(119, "Text", "More");
        builder.AddComponentParameter(120, "IsOpen", _isMoreOpen);
        builder.AddComponentParameter(121, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _isMoreOpen = value));
        builder.CloseComponent();
        builder.CloseElement();

        // The accent colour, placement and clothing item are only rendered while More is open.
        if (_isMoreOpen)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "id", Prefix + "more-body");
            builder.AddAttribute(124, "class", "vp-record-more");

            builder.OpenComponent<ColourField>(125);
            builder.AddComponentParameter(126, "ID", Prefix + "accent-colour");
            builder.AddComponentParameter(127, "Label", "Accent colour");
            builder.AddComponentParameter(128, "Value", Sheet.Accent?.Colour ?? "");
            // The accent object is created on the first colour change if the sheet had none;
            // reporting the change is left to the ColourField's own OnChanged and OnCommitNow.
            builder.AddComponentParameter(129, "ValueChanged", EventCallback.Factory.Create<string>(this, colour => AccentOf().Colour = colour));
            builder.AddComponentParameter(130, "HintID", AccentHintID);
            builder.AddComponentParameter(131, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(132, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
            builder.CloseComponent();
            builder.AddMarkupContent(133, "\n            ");

            // The radio group's name includes the character prefix, so two character panels on one
            // page keep separate groups.
            builder.OpenElement(134, "fieldset");
            builder.AddAttribute(135, "class", "vp-fieldset");
            builder.AddMarkupContent(136, "<legend>Where it goes</legend>\n                ");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "vp-radio-list");

            builder.OpenElement(139, "label");
            builder.AddAttribute(140, "class", "vp-radio");
            builder.OpenElement(141, "input");
            builder.AddAttribute(142, "type", "radio");
            builder.AddAttribute(143, "id", Prefix + "accent-behind");
            builder.AddAttribute(144, "name", Prefix + "accent-placement");
            builder.AddAttribute(145, "checked", Placement == AccentPlacement.Behind);
            // Choosing a placement commits at once through Place, not at blur as the text fields
            // do.
            builder.AddAttribute(146, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Place(AccentPlacement.Behind)));
            builder.CloseElement();
            builder.AddContent(147, " A soft shape behind the figure");
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n                    ");

            builder.OpenElement(149, "label");
            builder.AddAttribute(150, "class", "vp-radio");
            builder.OpenElement(151, "input");
            builder.AddAttribute(152, "type", "radio");
            builder.AddAttribute(153, "id", Prefix + "accent-clothing");
            builder.AddAttribute(154, "name", Prefix + "accent-placement");
            builder.AddAttribute(155, "checked", Placement == AccentPlacement.Clothing);
            builder.AddAttribute(156, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Place(AccentPlacement.Clothing)));
            builder.CloseElement();
            builder.AddContent(157, " One piece of clothing");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // The clothing item input exists only while Clothing is chosen. Switching back to
            // Behind hides it but keeps its text in the accent.
            if (Placement == AccentPlacement.Clothing)
            {
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "vp-field");
                builder.OpenElement(160, "label");
                builder.AddAttribute(161, "for", Prefix + "accent-item");
                builder.AddContent(162, "Clothing item");
                builder.CloseElement();
                builder.AddMarkupContent(163, "\n                    ");
                builder.OpenElement(164, "input");
                builder.AddAttribute(165, "id", Prefix + "accent-item");
                builder.AddAttribute(166, "class", "vp-input");
                builder.AddAttribute(167, "type", "text");
                builder.AddAttribute(168, "placeholder", "such as her scarf");
                builder.AddAttribute(169, "autocomplete", "off");
                builder.AddAttribute(170, "aria-describedby", AccentHintID);
                // The value is written without SetUpdatesAttributeName, unlike the other text
                // inputs.
                builder.AddAttribute(171, "value", Sheet.Accent?.Clothing ?? "");
                builder.AddAttribute(172, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ClothingTyped));
                builder.AddAttribute(173, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
                builder.CloseElement();
                builder.CloseElement();
            }

            // Both paragraphs carry AccentHintID, so whichever is shown is what the colour field
            // and the clothing input point to.
            if (IsClothingItemMissing)
            {
                builder.OpenElement(174, "p");
                builder.AddAttribute(175, "id", AccentHintID);
                builder.AddAttribute(176, "class", "vp-hint");
                builder.AddAttribute(177, "data-accent-hint", "clothing-missing");
                builder.AddContent(178, "Name the clothing item, or nothing is sent.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(179, "p");
                builder.AddAttribute(180, "id", AccentHintID);
                builder.AddAttribute(181, "class", "vp-hint");
                builder.AddContent(182, "Goes into this character's sheets and every shot that links them as one sentence, so the same colour marks the same person.");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The remove button's id is also the dialog's ReturnFocusID, so focus comes back to it on
        // cancel.
        builder.OpenElement(183, "div");
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "type", "button");
        builder.AddAttribute(186, "id", Prefix + "remove");
        builder.AddAttribute(187, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        builder.AddAttribute(188, "aria-label", "Remove character " + DisplayName);
        builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isRemoveOpen = true));
        builder.AddContent(190, "Remove character");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(191, "\n    ");

        // Static help text; only its ids depend on the character.
        builder.OpenComponent<RecordHelp>(192);
        builder.AddComponentParameter(193, "Title", "How a character sheet is made");
        builder.AddComponentParameter(194, "IDPrefix", Prefix + "help");
        builder.AddComponentParameter(195, "ChildContent", (RenderFragment)(help =>
        {
            help.AddMarkupContent(196, "<p class=\"vp-hint\">Make one image in one generation: three panels of the same character on plain gray. Separate images give different people. The front panel has no head and the back panel shows the back of the head, so only the chest-up close-up shows a face: one face for every shot to copy.</p>\n        ");
            help.AddMarkupContent(197, "<p class=\"vp-hint\">A starter image is a picture of the character to copy, such as a still from an earlier video. With a house style on the Base prompt, the sheet copies the style reference too.</p>\n        ");
            help.AddMarkupContent(198, "<p class=\"vp-hint\">Write the look, only as far as the shots need; the prompt is built from it. Each outfit is its own sheet: attach the main sheet and the prompt asks for the new clothes.</p>");
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // The dialog stays open while OnRemove runs and closes only after it completes.
        if (_isRemoveOpen)
        {
            builder.OpenComponent<ConfirmDialog>(199);
            builder.AddComponentParameter(200, "Title", "Remove " + DisplayName + "?");
            builder.AddComponentParameter(201, "ConfirmLabel", "Remove character");
            builder.AddComponentParameter(202, "IsDestructive", true);
            builder.AddComponentParameter(203, "ReturnFocusID", Prefix + "remove");
            builder.AddComponentParameter(204, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
            builder.AddComponentParameter(205, "OnCancel", EventCallback.Factory.Create(this, () => _isRemoveOpen = false));
            builder.AddComponentParameter(206, "Message", (RenderFragment)(message =>
            {
                message.AddContent(207, "The character sheet and its ");
                // The count is read at render time, so it matches the variants in the sheet when
                // the dialog is drawn.
                message.AddContent(208, Sheet.Variants.Count);
                message.AddContent(209, " outfit variants are removed from this storyboard. Images in the folder are untouched.");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The prompt area for the open sheet: an outfit sheet's own, or the main
    /// sheet's when <paramref name="variant"/> is null.
    /// </summary>
    private RenderFragment PromptAreaFor(CharacterVariant? variant, string subject) => prompt =>
    {
        // These sequence numbers belong to the fragment's own builder, so they cannot clash with
        // those of the caller.
        prompt.OpenComponent<CharacterSheetPromptArea>(210);
        prompt.AddComponentParameter(211, nameof(CharacterSheetPromptArea.Storyboard), Storyboard);
        prompt.AddComponentParameter(212, nameof(CharacterSheetPromptArea.Sheet), Sheet);
        prompt.AddComponentParameter(213, nameof(CharacterSheetPromptArea.Variant), variant);
        // The prefix matches the one the enclosing RecordSheet gets for the same sheet: the plain
        // prefix for main, the variant prefix for an outfit.
        prompt.AddComponentParameter(214, nameof(CharacterSheetPromptArea.IDPrefix), variant == null ? Prefix : VariantPrefix(variant));
        prompt.AddComponentParameter(215, nameof(CharacterSheetPromptArea.Subject), subject);
        prompt.AddComponentParameter(216, nameof(CharacterSheetPromptArea.MediaByID), MediaByID);
        prompt.AddComponentParameter(217, nameof(CharacterSheetPromptArea.OnReveal), OnReveal);
        prompt.AddComponentParameter(218, nameof(CharacterSheetPromptArea.OnGoToBasePrompt), OnGoToBasePrompt);
        // Handled here rather than passed up, because going back to Main only changes this panel's
        // selection and focus.
        prompt.AddComponentParameter(219, nameof(CharacterSheetPromptArea.OnGoToMain), EventCallback.Factory.Create(this, GoToMain));
        prompt.AddComponentParameter(220, nameof(CharacterSheetPromptArea.OnGoToMainLook), EventCallback.Factory.Create(this, GoToMainLook));
        prompt.AddComponentParameter(221, nameof(CharacterSheetPromptArea.OnPickStarter), OnPickStarter);
        prompt.AddComponentParameter(222, nameof(CharacterSheetPromptArea.OnClearStarter), OnClearStarter);
        prompt.AddComponentParameter(223, nameof(CharacterSheetPromptArea.OnGoToCharacter), OnGoToCharacter);
        prompt.AddComponentParameter(224, nameof(CharacterSheetPromptArea.OnSetSheetSource), OnSetSheetSource);
        prompt.AddComponentParameter(225, nameof(CharacterSheetPromptArea.OnClearSheetSource), OnClearSheetSource);
        prompt.AddComponentParameter(226, nameof(CharacterSheetPromptArea.OnChanged), EventCallback.Factory.Create(this, OnChanged));
        prompt.AddComponentParameter(227, nameof(CharacterSheetPromptArea.OnCommitNow), EventCallback.Factory.Create(this, OnCommitNow));
        prompt.CloseComponent();
    };

    /// <summary>
    /// Null in, or an id missing from the map, gives null. For example, a variant with no
    /// MediaItemID shows no image instead of failing the lookup.
    /// </summary>
    MediaItem? ImageFor(Guid? id) => id is { } itemID
        && MediaByID.TryGetValue(itemID, out MediaItem? item)
            ? item
            : null;

    // An outfit's title is the outfit typed in the field.
    private async Task AddVariant()
    {
        // An empty or whitespace-only entry returns early, and the field keeps what was typed.
        // Nothing here rejects a name that another outfit already uses; such variants differ only
        // by id.
        string outfit = _newOutfit.Trim();
        if (outfit.Length == 0)
        {
            return;
        }

        // A new GUID gives the outfit its own chip key, drag zone and field ids from the start.
        CharacterVariant variant = new() { _id = Guid.NewGuid(), Outfit = outfit };
        // Cleared before the parent is called, so the next render shows an empty input.
        _newOutfit = "";

        // Open on the outfit's own sheet, so its image and its prompt are what
        // the user lands on.
        _selectedVariantID = variant._id;
        // Focus is queued, not set now; OnAfterRenderAsync moves it after the re-render that
        // follows this handler.
        _focusAfterRender = Prefix + "new-outfit";
        // The outfit is already selected here, but until the parent adds it to Sheet.Variants,
        // SelectedVariant finds no match and the main sheet stays in view.
        await OnAddVariant.InvokeAsync(variant);
    }

    // Back to the character's own sheet. The outfit selection names the prompt
    // to open; clearing it is the way back, from wherever it came.
    private void GoToMain()
    {
        // Clearing the selection is enough to show the main sheet; focus then goes to the Main
        // chip.
        _selectedVariantID = null;
        _focusAfterRender = Prefix + "sheet-main";
    }

    // Back to the character's own sheet, focused on its look.
    private void GoToMainLook()
    {
        // The id is built from the main prefix, which is the IDPrefix the prompt area receives for
        // the main sheet.
        _selectedVariantID = null;
        _focusAfterRender = Prefix + "look";
    }

    /// <summary>
    /// Every accent edit goes through this method, so the colour, placement and clothing item
    /// always land on one shared accent object.
    /// </summary>
    private CharacterAccent AccentOf()
    {
        // Lazily present, so edits to the accent have somewhere to land.
        return Sheet.Accent ??= new CharacterAccent();
    }

    /// <summary>
    /// The placement is set first, then Commit is returned, so the commit sees the new value.
    /// </summary>
    private Task Place(AccentPlacement placement)
    {
        AccentOf().Placement = placement;
        return Commit();
    }

    // The clothing item is not bound, so the field stays browser-owned while
    // it is typed.
    private Task ClothingTyped(ChangeEventArgs e)
    {
        // A null event value is stored as empty, which IsClothingItemMissing counts as missing
        // while Clothing is chosen.
        AccentOf().Clothing = e.Value?.ToString() ?? "";
        return Edited();
    }

    /// <summary>
    /// The parent is awaited first. The selection is cleared only when the removed outfit was the
    /// open one; removing another outfit leaves the current sheet open.
    /// </summary>
    private async Task RemoveVariant(Guid variantID)
    {
        await OnRemoveVariant.InvokeAsync(variantID);

        if (_selectedVariantID == variantID)
        {
            _selectedVariantID = null;
        }
    }

    /// <summary>
    /// The flag is cleared after the parent's removal completes, so the dialog does not close
    /// before then.
    /// </summary>
    private async Task ConfirmRemove()
    {
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }
    /// <summary>
    /// Runs after every render, but does nothing unless a focus id is pending.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusAfterRender is not { } target)
        {
            return;
        }

        // Cleared before the await, so a render that finishes during the script call does not
        // focus the element a second time.
        _focusAfterRender = null;
        // After adding an outfit, the target is the character prefix plus "new-outfit", for
        // example "ch-" followed by the sheet's 32 hex digits and "-new-outfit".
        await Script.Invoke("focusElement", target);
    }

    /// <summary>
    /// Injected by the framework, and used here only to move focus.
    /// </summary>
    [Inject] private VideoProducerScript Script { get; set; } = null!;
}
