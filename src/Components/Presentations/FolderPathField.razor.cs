using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

// A single-folder choice in the Settings area, with the system's own folder picker when there is one
// (nothing at all where there isn't) and a keyboard way to type a folder everywhere else.
public class FolderPathField : ComponentBase
{
	[Parameter, EditorRequired]
	public string InputID { get; set; } = "";

	[Parameter, EditorRequired]
	public string Label { get; set; } = "";

	[Parameter, EditorRequired]
	public string Hint { get; set; } = "";

	[Parameter]
	public bool IsRequired { get; set; }

	[Parameter]
	public bool IsBusy { get; set; }

	// Paints the field in the error colour, and points its hint at the message that says why it is wrong.
	[Parameter]
	public bool IsInvalid { get; set; }

	[Parameter]
	public string ErrorID { get; set; }

	// The folder a blank choice shows the picker starting at, when the section has no suggestion to give.
	[Parameter]
	public string PickerStart { get; set; }

	// The folder a new install suggests: the choice until somebody makes one, so Save needs nothing typed.
	[Parameter]
	public string Suggested { get; set; } = "";

	// Tells the section that the chosen-or-typed value changed, so the re-check can run.
	[Parameter]
	public EventCallback OnEdited { get; set; }

	// The picker itself failed, which is not the same thing as the person leaving the folder unpicked.
	[Parameter]
	public EventCallback OnPickerFailed { get; set; }

	/// <summary>
	/// A typed empty box gives "", not null, so clearing the field does not bring Suggested back.
	/// </summary>
	public string Value => _chosenOrTyped ?? Suggested;

	private string HintID => InputID + "-hint";

	/// <summary>
	/// With an error, both IDs are listed, hint first, e.g. "folder-hint folder-error".
	/// </summary>
	private string DescribedBy => IsInvalid && ErrorID != null ? HintID + " " + ErrorID : HintID;

	private string _chosenOrTyped;

	// A chosen or suggested folder is shown at its last folder: such paths run too long for the field,
	// deep Windows ones especially. A folder somebody is typing is left where the caret is.
	private bool _isTyped;

	private string _shownAtEnd;

	[Inject]
	private VideoProducerScript Script { get; set; }

	[Inject]
	private IErrorLogger Logger { get; set; }

	[Inject]
	private IServiceProvider Provider { get; set; }

	/// <summary>
	/// Looked up on every access. It is null when no chooser is registered or it reports itself
	/// unavailable, which hides the button.
	/// </summary>
	private IFolderChooser Chooser => Provider.GetService(typeof(IFolderChooser)) is IFolderChooser chooser && chooser.IsAvailable ? chooser : null;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vp-field");

		builder.OpenElement(2, "label");
		builder.AddAttribute(3, "for", InputID);
		builder.AddContent(4, Label);
		if (IsRequired)
		{
			builder.AddMarkupContent(5, "<span class=\"vp-label-required\">(required)</span>");
		}
		builder.CloseElement();
		builder.AddMarkupContent(6, "\n    ");

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "vp-field-inline");

		builder.OpenElement(9, "input");
		builder.AddAttribute(10, "id", InputID);
		builder.AddAttribute(11, "class", "vp-input vp-input-mono");
		builder.AddAttribute(12, "type", "text");
		builder.AddAttribute(13, "spellcheck", "false");
		builder.AddAttribute(14, "autocomplete", "off");
		// Blazor omits an attribute whose value is null, so these appear only when true.
		builder.AddAttribute(15, "aria-required", IsRequired ? "true" : null);
		builder.AddAttribute(16, "aria-invalid", IsInvalid ? "true" : null);
		builder.AddAttribute(17, "aria-describedby", DescribedBy);
		builder.AddAttribute(18, "value", Value);
		builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Typed));
		builder.CloseElement();

		if (Chooser != null)
		{
			builder.OpenElement(20, "button");
			builder.AddAttribute(21, "type", "button");
			builder.AddAttribute(22, "id", InputID + "-choose");
			builder.AddAttribute(23, "class", "vp-btn");
			builder.AddAttribute(24, "disabled", IsBusy);
			builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Choose));
			builder.AddContent(26, "Choose folder…");
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.AddMarkupContent(27, "\n    ");

		builder.OpenElement(28, "p");
		builder.AddAttribute(29, "id", HintID);
		builder.AddAttribute(30, "class", "vp-hint");
		builder.AddContent(31, Hint);
		builder.CloseElement();

		builder.CloseElement();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Scrolls to the end once per new value, and never while the person is typing, so the
		// caret is not moved away.
		if (_isTyped || Value == _shownAtEnd)
		{
			return;
		}

		_shownAtEnd = Value;

		await Script.Invoke("scrollInputToEnd", InputID);
	}

	private Task Typed(ChangeEventArgs e)
	{
		// A null input value is stored as "", keeping the typed choice rather than falling back to
		// Suggested.
		_chosenOrTyped = e.Value?.ToString() ?? "";
		_isTyped = true;

		return OnEdited.InvokeAsync();
	}

	private async Task Choose()
	{
		if (Chooser is not { } chooser)
		{
			return;
		}

		await OnEdited.InvokeAsync();

		try
		{
			if (await chooser.PickFolder(string.IsNullOrWhiteSpace(Value) ? PickerStart : Value, CancellationToken.None) is not { } folder)
			{
				return;
			}

			_chosenOrTyped = folder;
			// Marks the value as chosen, so the next render scrolls the new path to its end.
			_isTyped = false;

			await OnEdited.InvokeAsync();
		}
		catch (Exception exception)
		{
			// A picker failure is logged and reported separately, unlike a dismissal, which
			// reports nothing.
			Logger.AddToErrorLog(exception, $"The folder picker did not open for the {Label.ToLowerInvariant()} box.", LogMetaData.None);

			await OnPickerFailed.InvokeAsync();
		}
	}
}
