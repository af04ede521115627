using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// A hex colour as both an editable swatch and a text field.
///
/// The native swatch picks the colour; the box beside it is where it is
/// read and written as six hex digits, "#" optional. The swatch
/// commits when it is picked, the box when editing finishes - picking a
/// colour is one decision, typing is several, and only the last should cost
/// a round trip.
/// </summary>
public class ColourField : BlurCommitEditor
  {
  /// <summary>
  /// This is used only to move focus back to the text box after Clear.
  /// </summary>
  [Inject] private VideoProducerScript Script { get; set; } = null!;

  [Parameter, EditorRequired] public string ID { get; set; } = "";
  [Parameter, EditorRequired] public string Label { get; set; } = "";
  [Parameter] public string Value { get; set; } = "";
  [Parameter] public EventCallback<string> ValueChanged { get; set; }

  /// <summary>The hint describing the box, if the host has one.</summary>
  [Parameter] public string? HintID { get; set; }

  /// <summary>
  /// The ID is derived from ID, so the error paragraph and aria-describedby always name the same
  /// element.
  /// </summary>
  private string ErrorID => ID + "-error";

  /// <summary>
  /// The error ID and HintID are joined with a space, or the result is null when neither exists,
  /// and Blazor then leaves the attribute out. For example, ID "bg" with an error and HintID
  /// "bg-hint" gives "bg-error bg-hint".
  /// </summary>
  private string? DescribedBy =>
      string.Join
        (
        ' ',
        new[]
          {
          _error == null ? null : ErrorID,
          HintID
          }.Where(id => id != null)
        ) is { Length: > 0 } ids
            ? ids
            : null;

  /// <summary>What the box shows.</summary>
  private string _text = "";

  /// <summary>The value already shown, to notice it changing from outside.</summary>
  private string? _shownValue;

  private string? _error;

  private bool _isFocusPending;

  protected override void BuildRenderTree (RenderTreeBuilder builder) {
    // A blank or whitespace-only Value counts as no colour: the swatch gets no value and the Clear
    // button is not rendered.
    var isUnset = string.IsNullOrWhiteSpace(Value);

    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "class", "vp-field");

    builder.OpenElement(2, "label");
    builder.AddAttribute(3, "for", ID);
    builder.AddContent(4, Label);
    builder.CloseElement();

    builder.AddMarkupContent(5, "\n    ");

    builder.OpenElement(6, "div");
    builder.AddAttribute(7, "class", "vp-colour-pair");

    builder.OpenElement(8, "input");
    builder.AddAttribute(9, "type", "color");
    builder.AddAttribute(10, "id", ID + "-pick");
    builder.AddAttribute(11, "class", isUnset ? "vp-colour-swatch is-unset" : "vp-colour-swatch");
    builder.AddAttribute(12, "aria-label", Label + ": pick");
    // A null value leaves the attribute off, so the swatch shows the browser's default instead of
    // being given an empty string.
    builder.AddAttribute(13, "value", isUnset ? null : Value);
    builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Picked));
    builder.CloseElement();

    builder.AddMarkupContent(15, "\n        ");

    builder.OpenElement(16, "input");
    builder.AddAttribute(17, "type", "text");
    builder.AddAttribute(18, "id", ID);
    builder.AddAttribute(19, "class", "vp-input");
    // Seven characters is "#" plus six digits, and six bare digits fit as well.
    builder.AddAttribute(20, "maxlength", "7");
    builder.AddAttribute(21, "placeholder", "#rrggbb");
    builder.AddAttribute(22, "autocomplete", "off");
    builder.AddAttribute(23, "aria-invalid", _error == null ? null : "true");
    builder.AddAttribute(24, "aria-describedby", DescribedBy);
    builder.AddAttribute(25, "value", _text);
    builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Typed));
    builder.AddAttribute(27, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blurred));
    builder.CloseElement();

    if (!isUnset)
      {
      builder.OpenElement(28, "button");
      builder.AddAttribute(29, "type", "button");
      builder.AddAttribute(30, "id", ID + "-clear");
      builder.AddAttribute(31, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
      builder.AddAttribute(32, "aria-label", Label + ": clear");
      builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
      builder.AddContent(34, "Clear");
      builder.CloseElement();
      }

    builder.CloseElement();

    if (_error != null)
      {
      builder.OpenElement(35, "p");
      builder.AddAttribute(36, "id", ErrorID);
      builder.AddAttribute(37, "class", "vp-form-error");
      builder.AddAttribute(38, "role", "alert");
      builder.AddContent(39, _error);
      builder.CloseElement();
      }

    builder.CloseElement();
    }

  protected override void OnParametersSet () {
    // Only a new Value from outside resets the box, so a re-render with the same Value keeps what
    // was typed and its error.
    if (Value == _shownValue)
      {
      return;
      }

    _shownValue = Value;
    _text = Value;
    _error = null;
    }

  /// <summary>Validated as the person types, so they are not left thinking it took.</summary>
  private async Task Typed (ChangeEventArgs e) {
    _text = e.Value?.ToString() ?? "";
    var trimmed = _text.Trim();

    if (trimmed.Length == 0)
      {
      await Save("", commitNow: false);
      return;
      }

    // Exactly six digits are required here, whatever Normalise itself accepts, so "#abc" shows the
    // error.
    if (trimmed.TrimStart('#').Length == 6 &&
        ColourHex.Normalise(trimmed) is { } parsed)
      {
      await Save(parsed, commitNow: false);
      return;
      }

    // Nothing is saved on this path, so the record keeps its last good colour and the message
    // names that colour.
    _error =
        $"A colour is six hex digits after #, such as #0b93c2. "
        + $"{(string.IsNullOrWhiteSpace(Value) ? "No colour" : Value)} is kept.";
    }

  /// <summary>Committed at once: picking a colour is finished with.</summary>
  private Task Picked (ChangeEventArgs e) {
    // A pick that does not normalise becomes an empty string, which saves as no colour.
    _text = ColourHex.Normalise(e.Value?.ToString()) ?? "";
    return Save(_text, commitNow: true);
    }

  /// <summary>Removes the value outright.</summary>
  private Task Clear () {
    _text = "";
    // Clearing stops rendering the button that had focus, so focus is moved to the text box after
    // the next render.
    _isFocusPending = true;
    return Save("", commitNow: true);
    }

  protected override async Task OnAfterRenderAsync (bool firstRender) {
    if (!_isFocusPending)
      {
      return;
      }

    _isFocusPending = false;

    // This runs after render so the text box is already in the page when focus moves.
    await Script.Invoke("focusElement", ID);
    }

  private async Task Save ( string colour, bool commitNow ) {
    _error = null;
    // _shownValue is recorded before ValueChanged, so when the parent sends the same value back,
    // OnParametersSet does not overwrite _text or _error.
    _shownValue = colour;

    await ValueChanged.InvokeAsync(colour);

    if (commitNow)
      {
      await Commit();
      }
    else
      {
      await Edited();
      }
    }

  /// <summary>Puts an unparseable leftover back to the record when the field is finished with.</summary>
  private Task Blurred () {
    if (_error != null)
      {
      // The box goes back to the last saved value. Blur still commits only if a valid edit was
      // saved earlier in this edit.
      _text = Value;
      }

    return Blur();
    }
  }
