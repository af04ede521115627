using TELTATRO.Common;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// One prompt to fix a generated image up with rather than throw away. The person picks
/// one change, and the dialog shows the prompt that
/// <see cref="FixUpPromptComposer.Compose" /> builds for it, together with the picture
/// being fixed and the references that change needs.
public class FixUpPromptDialog : ComponentBase
{
	/// What the person has typed for the change picked.
	private string _text = "";

	/// The storyboard the picture is in, for its character sheets and graphic styles.
	[Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = null!;

	/// Which picture is being fixed: the shot and which of its images is voted on.
	[Parameter, EditorRequired] public TakeTarget Target { get; set; }

	/// The exact picture being voted bad, and fixed from.
	[Parameter, EditorRequired] public Guid ImageMediaItemID { get; set; }

	/// The attached images, so each attached picture's reference can be chosen and named.
	[Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

	/// The person the change is fixed to. Null when the person is picked from
	/// <see cref="People" /> instead.
	[Parameter] public KeyframeCharacter? FixedPerson { get; set; }

	/// The people to choose from when <see cref="FixedPerson" /> is not fixed.
	[Parameter] public IReadOnlyList<KeyframeCharacter> People { get; set; } = [];

	/// The heading of the modal, which names the thing being voted on.
	[Parameter, EditorRequired] public string Title { get; set; } = "";

	/// <summary>
	/// Raised both by the modal shell's own close and by the footer's Close button.
	/// </summary>
	[Parameter, EditorRequired] public EventCallback OnClose { get; set; }

	/// <summary>
	/// Handed on to the attachment row, which raises it with the attachment the person chose to go
	/// to.
	/// </summary>
	[Parameter] public EventCallback<PromptAttachment> OnGoTo { get; set; }

	// Test IDs for the dialog's controls. Person is a select and so is addressed as
	// id*=Select.
	public const string RedrawID = "vp-fix-redraw";
	public const string ExpressionID = "vp-fix-expression";
	public const string LightingID = "vp-fix-lighting";
	public const string OtherID = "vp-fix-other";
	public const string PersonID = "vp-fix-person";
	public const string ExpressionTextID = "vp-fix-expression-text";
	public const string LightingTextID = "vp-fix-lighting-text";
	public const string OtherTextID = "vp-fix-other-text";
	public const string PromptBodyID = "vp-fix-prompt";
	public const string ImagesID = "vp-fix-images";
	public const string WaitingID = "vp-fix-waiting";

	/// Which change the person picked first, so the dialog shows the matching reference
	/// picker and phrasing. Null until then.
	private FixUpKind? _kind;

	/// The index of the person picked when the keyframe left who to draw again to choose.
	private int _personIndex;

	/// Whether there is anyone to redraw or give a new expression: a fixed person or
	/// people to pick from.
	private bool HasPerson => FixedPerson is not null || People.Count > 0;

	/// The person being worked on: the one whose appearance the references pin down.
	private KeyframeCharacter? Person => FixedPerson ?? (_personIndex < People.Count ? People[_personIndex] : null);

	/// The fix-up the person wants, composed from the references that change picks and the
	/// words it is changed with. What stays on offer in the attachment row is exactly the
	/// references in this, so the two cannot disagree about what goes out.
	private FixUpPrompt? Composed => _kind is null
		? null
		: FixUpPromptComposer.Compose(Storyboard, new FixUpChange(_kind.Value, Person, _text), ImageMediaItemID, MediaByID.Values);

	/// The references in <see cref="Composed" />, in the order the prompt refers to them.
	private IReadOnlyList<ImagePromptReference> References() => Composed is { } composed
		? ImagePromptReferences.Of(MediaByID.Values, composed.Attachments)
		: [];

	/// The person's name for the copy button's accessible name and the prompt box's.
	private string PersonNameOrSomeone => Person is { } person ? PersonName(person) : "the person";

	/// What the person is asking for, in a few words, for the copy button's accessible
	/// name.
	private string CopyName => "Copy fix-up prompt: " + (_kind switch
	{
		FixUpKind.Redraw => "redraw " + PersonNameOrSomeone + " from their sheet",
		FixUpKind.Expression => "change " + PersonNameOrSomeone + "'s expression to " + _text.Trim(),
		FixUpKind.Lighting => "change the lighting to " + _text.Trim(),
		_ => _text.Trim(),
	});

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<ModalShell>(0);
		builder.AddComponentParameter(1, "Title", Title);
		builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, OnClose));
		builder.AddAttribute(3, "ChildContent", (RenderFragment)Body);
		builder.AddAttribute(4, "Footer", (RenderFragment)Footer);
		builder.CloseComponent();
	}

	/// The change pick, the person and words it needs, and the prompt once there is one.
	private void Body(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "fieldset");
		builder.AddAttribute(1, "class", "vp-fieldset");
		builder.AddMarkupContent(2, "<legend>Change only one thing</legend>");
		// Redraw and Expression are offered only when someone can be drawn. Lighting and Other are
		// always on offer.
		if (HasPerson)
		{
			builder.AddContent(3, Radio(RedrawID, FixUpKind.Redraw, "Redraw one person from their sheet"));
			builder.AddContent(4, Radio(ExpressionID, FixUpKind.Expression, "Change one expression"));
		}

		builder.AddContent(5, Radio(LightingID, FixUpKind.Lighting, "Change the lighting"));
		builder.AddMarkupContent(6, "\n");
		builder.AddContent(7, Radio(OtherID, FixUpKind.Other, "One other change"));
		builder.CloseElement();

		// The select is only for a change that names a person and only when no person was fixed by
		// the caller. Lighting and Other never ask for one.
		if (_kind is FixUpKind.Redraw or FixUpKind.Expression && FixedPerson is null)
		{
			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "vp-field");
			builder.OpenElement(10, "label");
			builder.AddAttribute(11, "for", PersonID);
			builder.AddContent(12, "Person");
			builder.CloseElement();
			builder.AddMarkupContent(13, "\n");
			builder.OpenElement(14, "select");
			builder.AddAttribute(15, "id", PersonID);
			builder.AddAttribute(16, "class", "vp-input");
			// The option values are list indices, and PersonChanged parses them back. A value that
			// does not parse falls back to 0, the first person.
			builder.AddAttribute(17, "value", _personIndex);
			builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PersonChanged));
			// Every option reuses sequence numbers 19 to 21. Blazor wants one fixed number per
			// place in the code, not one per item.
			for (var at = 0; at < People.Count; at++)
			{
				builder.OpenElement(19, "option");
				builder.AddAttribute(20, "value", at);
				builder.AddContent(21, PersonName(People[at]));
				builder.CloseElement();
			}

			builder.CloseElement();
			builder.CloseElement();
		}

		switch (_kind)
		{
			case FixUpKind.Expression:
				// The limits differ by kind: 120 characters for an expression, 200 for another
				// change, none for lighting.
				builder.AddContent(22, TextField(ExpressionTextID, "Expression", "120", "such as a small, tired smile"));
				break;
			case FixUpKind.Lighting:
				builder.AddContent(23, TextField(LightingTextID, "Lighting", null, "such as warm late-afternoon light from the left"));
				break;
			case FixUpKind.Other:
				builder.AddContent(24, TextField(OtherTextID, "Other", "200", "such as take the lamp off the desk"));
				break;
		}

		if (Composed is { } composed)
		{
			builder.OpenComponent<ShotPromptBlock>(25);
			builder.AddComponentParameter(26, "Title", "Fix-up prompt");
			builder.AddComponentParameter(27, "Text", composed.Text);
			builder.AddComponentParameter(28, "BodyID", PromptBodyID);
			// For Lighting with " warm light " typed, this reads "Copy fix-up prompt: change the
			// lighting to warm light".
			builder.AddComponentParameter(29, "CopyAccessibleName", CopyName);
			builder.AddComponentParameter(30, "Hint", "Paste with the images below attached, the one you are fixing first.");
			// Tells the send which shot and image the composed prompt belongs to.
			builder.AddComponentParameter(31, "SendTarget", Target);
			// Passed as a delegate rather than a list, so the send reads the references from the
			// kind, person and text current when it is called.
			builder.AddComponentParameter(32, "SendReferences", (Func<IReadOnlyList<ImagePromptReference>>)References);
			builder.CloseComponent();
			builder.AddMarkupContent(33, "\n");
			builder.OpenComponent<PromptAttachmentRow>(34);
			builder.AddComponentParameter(35, "Attachments", composed.Attachments);
			builder.AddComponentParameter(36, "IDPrefix", ImagesID);
			builder.AddComponentParameter(37, "Label", "Images to attach with the fix-up prompt");
			builder.AddComponentParameter(38, "MediaByID", MediaByID);
			builder.AddComponentParameter(39, "OnGoTo", EventCallback.Factory.Create(this, OnGoTo));
			builder.CloseComponent();
			// Returning here keeps the waiting hint out whenever there is a prompt, so the hint
			// and the prompt never show together.
			return;
		}

		builder.OpenElement(40, "p");
		builder.AddAttribute(41, "id", WaitingID);
		builder.AddAttribute(42, "class", "vp-hint");
		builder.AddContent(43, "Pick the change above first.");
		builder.CloseElement();
	}

	/// The one button that closes the dialog.
	private void Footer(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "button");
		builder.AddAttribute(1, "type", "button");
		builder.AddAttribute(2, "id", "vp-fix-close");
		builder.AddAttribute(3, "class", "vp-btn");
		builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
		builder.AddContent(5, "Close");
		builder.CloseElement();
	}

	/// The field the words of a change are typed in, with its label.
	private RenderFragment TextField(string id, string label, string? maxLength, string placeholder) => builder =>
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vp-field");
		builder.OpenElement(2, "label");
		builder.AddAttribute(3, "for", id);
		builder.AddContent(4, label);
		builder.CloseElement();
		builder.AddMarkupContent(5, "\n");
		builder.OpenElement(6, "input");
		builder.AddAttribute(7, "id", id);
		builder.AddAttribute(8, "class", "vp-input");
		builder.AddAttribute(9, "type", "text");
		if (maxLength is not null)
		{
			builder.AddAttribute(10, "maxlength", maxLength);
		}

		builder.AddAttribute(11, "autocomplete", "off");
		builder.AddAttribute(12, "placeholder", placeholder);
		// Bound to the shared text, which KindChanged clears, so the field comes up empty after
		// every change of kind.
		builder.AddAttribute(13, "value", _text);
		// Uses input rather than change, so the prompt and copy name follow every keystroke.
		builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, TextTyped));
		builder.CloseElement();
		builder.CloseElement();
	};

	private RenderFragment Radio(string id, FixUpKind kind, string text) => builder =>
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vp-shot-check");
		builder.OpenElement(2, "input");
		builder.AddAttribute(3, "id", id);
		builder.AddAttribute(4, "type", "radio");
		builder.AddAttribute(5, "name", "vp-fix-kind");
		// Only the radio matching the picked kind is checked, and none is until the first pick.
		// The shared name makes the radios one group.
		builder.AddAttribute(6, "checked", _kind == kind);
		// Each radio's lambda captures its own kind, so a pick reports the kind of the radio
		// clicked.
		builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => KindChanged(kind)));
		builder.CloseElement();
		builder.OpenElement(9, "label");
		builder.AddAttribute(10, "for", id);
		builder.AddContent(11, text);
		builder.CloseElement();
		builder.CloseElement();
	};

	/// A character link in words the writer and the person share: which character, and,
	/// when the prompt ties appearance to a variant, which outfit. Never an ID.
	private string PersonName(KeyframeCharacter link)
	{
		var sheet = Storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == link.CharacterSheetID);
		if (sheet is null)
		{
			// Reached when the link points at a sheet that is not in this storyboard, so the
			// person still has a label.
			return "Missing character";
		}

		var variant = link.CharacterVariantID is { } variantID
			? sheet.Variants.FirstOrDefault(candidate => candidate._id == variantID)
			: null;
		// For a variant whose outfit is " raincoat ", this gives the sheet's friendly ID followed
		// by " · raincoat". Without a matching variant it gives the friendly ID alone.
		return variant is null ? sheet.FriendlyID : sheet.FriendlyID + " · " + variant.Outfit.Trim();
	}

	/// A different kind means different words, and the person picked for one thing is not
	/// the thing being changed in the next, so what has been typed and the person both
	/// start again: the prompt is only ever for the change on offer.
	private void KindChanged(FixUpKind kind)
	{
		_kind = kind;
		_text = "";
		// Back to the first in the list, which is also what the select shows when it is opened
		// again.
		_personIndex = 0;
	}

	/// Which of the people who could be drawn again the person means, by where they are in
	/// the list the change pick offers.
	private void PersonChanged(ChangeEventArgs e) =>
		_personIndex = int.TryParse(e.Value?.ToString(), out var index) ? index : 0;

	/// What the person has typed, kept as it is typed. The composer checks that the text
	/// is a change of one thing, and trims it, so keeping the raw string here is fine.
	private void TextTyped(ChangeEventArgs e) => _text = e.Value?.ToString() ?? "";
}
