/*
 * Renders one prop state's prompt card: the composed prompt, the line about a missing style, and a
 * row showing which reference images should be attached. The main image counts only if the prop's
 * reference ID is found in MediaByID and is not marked missing. That one test drives the hint
 * text, the main-image slot, the name passed into the composed prompt, and the first entry of the
 * references sent with the prompt. The style reference comes from the storyboard's base prompt and
 * fills the second slot. Reveal and navigation go back to the parent through callbacks, and a
 * failed reveal is shown inline rather than thrown.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Props;

// A prop's single appearance, and the prompt that produces a reference image.
public class PropStatePromptArea : ComponentBase
{
	private const string NoImageHint = "Paste into your image generator.";

	private const string OneImageHint = "Paste into your image generator with the image below attached.";

	private const string ImagesHint = "Paste into your image generator with the images below attached.";

	[Parameter, EditorRequired]
	public Storyboard Storyboard { get; set; } = default!;

	[Parameter, EditorRequired]
	public Prop Prop { get; set; } = default!;

	[Parameter, EditorRequired]
	public PropState State { get; set; } = default!;

	// Unique per card: every element ID on the card is told apart by this prefix.
	[Parameter, EditorRequired]
	public string IDPrefix { get; set; } = "";

	[Parameter]
	public EventCallback<string> OnReveal { get; set; }

	[Parameter]
	public EventCallback OnGoToMain { get; set; }

	[Parameter]
	public EventCallback OnGoToBasePrompt { get; set; }

	[Parameter]
	public string Subject { get; set; } = "";

	/// <summary>
	/// Defaults to an empty dictionary so the lookups in MainImage and References still run when
	/// the parent gives no media.
	/// </summary>
	[Parameter]
	public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

	/// <summary>
	/// Null means no reveal notice is shown. Only Reveal sets it.
	/// </summary>
	private string _revealNotice;

	/// <summary>
	/// Shared by the prompt's DescribedBy and the StyleMissingLine's ID, so the aria reference
	/// points at the element that was actually rendered.
	/// </summary>
	private string StyleMissingID => IDPrefix + "style-missing";

	private ReferenceImageName StyleReferenceName => StyleReferenceColumn.NameFor(MediaByID, Storyboard.BasePrompt);

	/// <summary>
	/// Counts the images that will be attached. For example, a main image that is found, plus no
	/// style reference name, gives 1, which maps to "one-image" and OneImageHint. Having both gives
	/// 2, and any count of 2 or more falls to "images".
	/// </summary>
	private string HintKind =>
		((MainImage != null ? 1 : 0) + (StyleReferenceName != null ? 1 : 0)) switch
		{
			0 => "no-image", 1 => "one-image", _ => "images",
		};

	private string PromptHint =>
		HintKind switch
		{
			"no-image" => NoImageHint, "one-image" => OneImageHint, _ => ImagesHint,
		};

	private string PropName => PropDisplayNames.Of(Prop);

	private string MainLabel => PropLabels.Of(Prop);

	/// <summary>
	/// Null in three cases: the prop has no reference ID, the ID is not in MediaByID, or the item
	/// is marked missing.
	/// </summary>
	private MediaItem MainImage => Prop.ReferenceMediaItemID is { } id && MediaByID.TryGetValue(id, out var image) && !image.IsMissing ? image : null;

	/// <summary>
	/// May be null. Composed then passes null extra lines rather than failing.
	/// </summary>
	[CascadingParameter]
	public StoryboardWorkspaceHandle Handle { get; set; }

	// The same composed text the Copy puts on the clipboard; the preview shows nothing else.
	private string Composed => PropPromptComposer.ComposeState(Storyboard, Prop, State, MainImage is { } image ? new ReferenceImageName(MediaPaths.FileNameOf(image.RelativePath), MainLabel) : null, StyleReferenceName, Handle?.ExtraPromptLines);

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "id", IDPrefix + "prompt-area");
		builder.AddAttribute(2, "class", "vp-sheet-prompt");
		// Exposes the same kind string that picked PromptHint, so the markup and the hint text
		// stay in step.
		builder.AddAttribute(3, "data-hint-kind", HintKind);
		builder.OpenComponent<ShotPromptBlock>(4);
		builder.AddComponentParameter(5, "Title", "Prompt");
		builder.AddComponentParameter(6, "Text", Composed);
		builder.AddComponentParameter(7, "BodyID", IDPrefix + "prompt");
		builder.AddComponentParameter(8, "Hint", PromptHint);
		builder.AddComponentParameter(9, "CopyAccessibleName", "Copy the prompt for " + Subject);
		// Tags whatever is sent from this block with the prop state's ID, under the PropState
		// kind.
		builder.AddComponentParameter(10, "SendTarget", new TakeTarget(TakeTargetKind.PropState, State._id));
		// Passed as a delegate rather than a list, so References is evaluated when the block calls
		// it and reads the MediaByID current at that moment.
		builder.AddComponentParameter(11, "SendReferences", new Func<IReadOnlyList<ImagePromptReference>>(References));
		builder.AddComponentParameter(12, "DescribedBy", StyleMissingLine.DescribedByFor(Storyboard.BasePrompt, StyleMissingID));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(13, "\n");

		builder.OpenComponent<StyleMissingLine>(14);
		builder.AddComponentParameter(15, "BasePrompt", Storyboard.BasePrompt);
		builder.AddComponentParameter(16, "ID", StyleMissingID);
		builder.AddComponentParameter(17, "OnGoToBasePrompt", EventCallback.Factory.Create(this, OnGoToBasePrompt));
		builder.CloseComponent();
		builder.AddMarkupContent(18, "\n");

		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", "vp-shot-references");

		builder.OpenElement(21, "span");
		builder.AddAttribute(22, "id", IDPrefix + "attach-label");
		builder.AddAttribute(23, "class", "vp-field-label");
		// This wording depends only on whether a style reference ID is set, not on whether that
		// file was found.
		builder.AddContent(24, Storyboard.BasePrompt.StyleReferenceMediaItemID.HasValue ? "Reference images to attach" : "Reference image to attach");
		builder.CloseElement();
		builder.AddMarkupContent(25, "\n    ");

		builder.OpenElement(26, "div");
		builder.AddAttribute(27, "class", "vp-composed-images vp-composed-references vp-shot-reference-row");
		builder.AddAttribute(28, "role", "group");
		builder.AddAttribute(29, "aria-labelledby", IDPrefix + "attach-label");

		builder.OpenElement(30, "div");
		builder.AddAttribute(31, "id", IDPrefix + "attach");
		builder.AddAttribute(32, "class", "vp-composed-image vp-shot-reference");

		// The found-image branch and the missing branch use separate sequence-number ranges (33–59
		// and 60–77). This lets the render diff tell the two layouts apart when the main image
		// appears or disappears.
		if (MainImage is { } image)
		{
			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "vp-composed-image-thumb is-wide");
			builder.OpenComponent<MediaThumb>(35);
			builder.AddComponentParameter(36, "RelativePath", image.RelativePath);
			builder.AddComponentParameter(37, "Kind", image.Kind);
			builder.AddComponentParameter(38, "AspectRatio", "16 / 9");
			builder.CloseComponent();
			builder.CloseElement();
			builder.AddMarkupContent(39, "\n                ");

			builder.OpenElement(40, "span");
			builder.AddAttribute(41, "class", "vp-shot-reference-caption");
			builder.AddMarkupContent(42, "Main image · ");
			builder.AddContent(43, PropName);
			builder.CloseElement();
			builder.AddMarkupContent(44, "\n                ");

			builder.OpenElement(45, "span");
			builder.AddAttribute(46, "class", "vp-shot-reference-state");
			builder.OpenComponent<MetMark>(47);
			builder.AddComponentParameter(48, "IsMet", true);
			builder.CloseComponent();

			// The reveal button and its notice are rendered only when the parent has wired
			// OnReveal.
			if (OnReveal.HasDelegate)
			{
				builder.OpenElement(49, "button");
				builder.AddAttribute(50, "type", "button");
				builder.AddAttribute(51, "id", IDPrefix + "attach-reveal");
				builder.AddAttribute(52, "class", "vp-btn vp-btn-tiny");
				builder.AddAttribute(53, "aria-label", "Reveal " + MediaPaths.FileNameOf(image.RelativePath));
				// The lambda captures the image from this render pass, so a click reveals the file
				// that was on screen.
				builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reveal(image)));
				builder.AddContent(55, "Reveal");
				builder.CloseElement();
				builder.AddMarkupContent(56, "\n                        ");

				builder.OpenComponent<RevealNotice>(57);
				builder.AddComponentParameter(58, "ID", IDPrefix + "attach-reveal-notice");
				builder.AddComponentParameter(59, "Message", _revealNotice);
				builder.CloseComponent();
			}

			builder.CloseElement();
		}
		else
		{
			// With no usable main image, the slot shows a placeholder and a Go to Main button in
			// place of the thumbnail and Reveal.
			builder.AddMarkupContent(60, "<div class=\"vp-shot-reference-slot is-wide\"><span>Make the main image first</span></div>\n                ");

			builder.OpenElement(61, "span");
			builder.AddAttribute(62, "class", "vp-shot-reference-caption");
			builder.AddMarkupContent(63, "Main image · ");
			builder.AddContent(64, PropName);
			builder.CloseElement();
			builder.AddMarkupContent(65, "\n                ");

			builder.OpenElement(66, "span");
			builder.AddAttribute(67, "class", "vp-shot-reference-state is-nowrap");
			builder.OpenComponent<MetMark>(68);
			builder.AddComponentParameter(69, "IsMet", false);
			builder.AddComponentParameter(70, "Text", "Missing · ");
			builder.CloseComponent();
			builder.AddMarkupContent(71, "\n                    ");

			builder.OpenElement(72, "button");
			builder.AddAttribute(73, "type", "button");
			builder.AddAttribute(74, "id", IDPrefix + "go-main");
			builder.AddAttribute(75, "class", "vp-link-button");
			builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGoToMain));
			builder.AddContent(77, "Go to Main");
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.AddMarkupContent(78, "\n        ");

		// Rendered in both branches, so the style reference always sits in the same labelled group
		// as the main slot.
		builder.OpenComponent<StyleReferenceColumn>(79);
		builder.AddComponentParameter(80, "BasePrompt", Storyboard.BasePrompt);
		builder.AddComponentParameter(81, "MediaByID", MediaByID);
		builder.AddComponentParameter(82, "IDPrefix", IDPrefix);
		builder.AddComponentParameter(83, "OnReveal", EventCallback.Factory.Create<string>(this, OnReveal));
		builder.AddComponentParameter(84, "OnGoToBasePrompt", EventCallback.Factory.Create(this, OnGoToBasePrompt));
		builder.CloseComponent();

		builder.CloseElement();
		builder.CloseElement();
	}

	// Main first, then the style reference: the order the generator reads them in.
	private IReadOnlyList<ImagePromptReference> References() =>
		new[] { MainImage != null ? ImagePromptReferences.OnDisk(MediaByID.Values, Prop.ReferenceMediaItemID, MainLabel) : null, ImagePromptReferences.OnDisk(MediaByID.Values, Storyboard.BasePrompt.StyleReferenceMediaItemID, "style reference") }
			.OfType<ImagePromptReference>()
			.ToList();

	/// <summary>
	/// Clears the old notice first, so a message from an earlier failure does not stay on screen
	/// after a retry that succeeds. Any exception from the parent's reveal is turned into the
	/// notice text instead of propagating. After the handler completes, the component re-renders
	/// and the notice shows.
	/// </summary>
	private async Task Reveal(MediaItem image)
	{
		_revealNotice = null;

		try
		{
			await OnReveal.InvokeAsync(image.RelativePath);
		}
		catch (Exception exception)
		{
			_revealNotice = RevealNotShownException.Describe(exception);
		}
	}
}
