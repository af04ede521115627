/*
 * Edits one presentation step as an article with a done checkbox, a title input, a done-on date
 * shown only for done steps, a Remove button and three textareas. Text fields write into `Step` on
 * every keystroke and call `Edited`, and leaving a field calls `Blur`; both come from
 * `BlurCommitEditor`. A date change writes `DoneDate` and calls `Commit` at once. The checkbox
 * does not touch `Step`; it only reports the new value to the parent through `OnDoneChanged`.
 * Removal takes two steps: Remove sets `_isRemoveOpen`, which renders a `ConfirmDialog`, and
 * confirming invokes `OnRemove`. Every element id starts with the step's prefix, so labels and
 * ARIA references stay unique when several rows share a page.
 */
using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

public class PresentationStepRow : BlurCommitEditor
{
    [Parameter, EditorRequired] public PresentationStep Step { get; set; } = null!;
    [Parameter] public EventCallback<bool> OnDoneChanged { get; set; }
    [Parameter] public bool IsOnlyStep { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }

    /// <summary>
    /// Shown as the hint next to the disabled Remove button when this row holds the presentation's
    /// only step.
    /// </summary>
    public const string KeepsOneStep = "A presentation keeps at least one step.";

    /// <summary>
    /// True from a Remove click until the dialog is confirmed or cancelled. While it is true, each
    /// render adds the confirmation dialog after the article.
    /// </summary>
    private bool _isRemoveOpen;

    /// <summary>
    /// The method is static, so the prefix can be computed from a step alone. Suffixes such as
    /// "done", "title", "date" and "remove" are appended to it to form element ids.
    /// </summary>
    public static string PrefixOf(PresentationStep step) => $"step-{step._id:N}-";

    private string Prefix => PrefixOf(Step);

    /// <summary>
    /// Used in the hidden checkbox label, the Remove button's aria-label and the dialog title. A
    /// blank title therefore gives "Remove the untitled step?".
    /// </summary>
    private string DisplayTitle =>
        string.IsNullOrWhiteSpace(Step.Title)
            ? "the untitled step"
            : Step.Title.Trim();

    /// <summary>
    /// Produces an empty string when there is no done date, which leaves the date input blank.
    /// yyyy-MM-dd is the value format that HTML date inputs use.
    /// </summary>
    private string DateText => Step.DoneDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    private Task DoneToggled(ChangeEventArgs e)
    {
        // The checkbox value may arrive as a bool or as a string, and both are accepted. A null or
        // any other value reports false.
        return OnDoneChanged.InvokeAsync(e.Value is true ||
            string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase));
    }

    private Task DateChanged(ChangeEventArgs e)
    {
        // Clearing the date input sends an empty string, so parsing fails and `DoneDate` becomes
        // null. The date input has no blur handler, so the change is committed immediately.
        Step.DoneDate = DateOnly.TryParseExact(
            e.Value?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed)
                ? parsed
                : null;
        return Commit();
    }

    private async Task ConfirmRemove()
    {
        // The dialog closes only after `OnRemove` completes. If the callback throws,
        // `_isRemoveOpen` stays true and the dialog remains open.
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "vp-step" + (Step.IsDone ? " is-done" : ""));
        builder.AddAttribute(2, "aria-labelledby", Prefix + "title");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vp-step-head");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "vp-step-done");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", Prefix + "done");
        builder.AddAttribute(9, "class", "vp-step-check");
        builder.AddAttribute(10, "type", "checkbox");
        builder.AddAttribute(11, "checked", Step.IsDone);
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DoneToggled));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n            ");
        // The visually hidden ": title" suffix gives each row's checkbox a distinct accessible
        // name, such as "Done: Follow up", while sighted users see only "Done".
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "for", Prefix + "done");
        builder.AddContent(16, "Done");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "vp-visually-hidden");
        builder.AddContent(19, ": ");
        builder.AddContent(20, DisplayTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "vp-field vp-step-title");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "for", Prefix + "title");
        builder.AddAttribute(26, "class", "vp-visually-hidden");
        builder.AddContent(27, "Step title");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "id", Prefix + "title");
        builder.AddAttribute(31, "class", "vp-input");
        builder.AddAttribute(32, "type", "text");
        builder.AddAttribute(33, "autocomplete", "off");
        builder.AddAttribute(34, "placeholder", "Such as 10. Follow up");
        builder.AddAttribute(35, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(36, "value", BindConverter.FormatValue(Step.Title));
        // Each keystroke stores the new title on the step and calls `Edited`.
        // `SetUpdatesAttributeName("value")` tells the renderer that this handler updates the
        // input's value, so the typed text is not overwritten on re-render.
        builder.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Step.Title = value;
            return Edited();
        }, Step.Title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The date field appears only while the step is done. Unchecking hides the field but does
        // not clear `DoneDate` here. The block's sequence numbers are fixed, so the following
        // elements keep theirs either way.
        if (Step.IsDone)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "vp-field vp-step-date");
            builder.OpenElement(40, "label");
            builder.AddAttribute(41, "for", Prefix + "date");
            builder.AddAttribute(42, "class", "vp-visually-hidden");
            builder.AddContent(43, "Done on");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n                ");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "id", Prefix + "date");
            builder.AddAttribute(47, "class", "vp-input");
            builder.AddAttribute(48, "type", "date");
            builder.AddAttribute(49, "value", DateText);
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DateChanged));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "id", Prefix + "remove");
        builder.AddAttribute(54, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        builder.AddAttribute(55, "aria-label", "Remove " + DisplayTitle);
        // The button is disabled for a lone step. A null `aria-describedby` leaves the attribute
        // off, and otherwise it points at the hint span rendered just below.
        builder.AddAttribute(56, "disabled", IsOnlyStep);
        builder.AddAttribute(57, "aria-describedby", IsOnlyStep ? Prefix + "remove-hint" : null);
        // A click only opens the confirmation dialog; nothing is removed until `OnConfirm` fires.
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _isRemoveOpen = true;
        }));
        builder.AddContent(59, "Remove");
        builder.CloseElement();

        if (IsOnlyStep)
        {
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "id", Prefix + "remove-hint");
            builder.AddAttribute(62, "class", "vp-hint");
            builder.AddContent(63, KeepsOneStep);
            builder.CloseElement();
        }
        // Closes the head div that holds the checkbox, title, date, button and hint.
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n    ");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "vp-field vp-step-body");
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "for", Prefix + "purpose");
        builder.AddContent(69, "Purpose");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n        ");
        builder.OpenElement(71, "textarea");
        builder.AddAttribute(72, "id", Prefix + "purpose");
        builder.AddAttribute(73, "class", "vp-input vp-textarea");
        builder.AddAttribute(74, "rows", "2");
        builder.AddAttribute(75, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(76, "value", BindConverter.FormatValue(Step.Purpose));
        // Same binding pattern as the title: every input writes `Step.Purpose` and calls `Edited`.
        builder.AddAttribute(77, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Step.Purpose = value;
            return Edited();
        }, Step.Purpose));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n    ");

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "vp-field-row vp-step-body");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "vp-field");
        builder.OpenElement(83, "label");
        builder.AddAttribute(84, "for", Prefix + "done-when");
        builder.AddContent(85, "Done when");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n            ");
        builder.OpenElement(87, "textarea");
        builder.AddAttribute(88, "id", Prefix + "done-when");
        builder.AddAttribute(89, "class", "vp-input vp-textarea");
        builder.AddAttribute(90, "rows", "2");
        builder.AddAttribute(91, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(92, "value", BindConverter.FormatValue(Step.DoneWhen));
        builder.AddAttribute(93, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Step.DoneWhen = value;
            return Edited();
        }, Step.DoneWhen));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n        ");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "vp-field");
        builder.OpenElement(97, "label");
        builder.AddAttribute(98, "for", Prefix + "note");
        builder.AddContent(99, "Note");
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n            ");
        builder.OpenElement(101, "textarea");
        builder.AddAttribute(102, "id", Prefix + "note");
        builder.AddAttribute(103, "class", "vp-input vp-textarea");
        builder.AddAttribute(104, "rows", "2");
        builder.AddAttribute(105, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(106, "value", BindConverter.FormatValue(Step.Note));
        builder.AddAttribute(107, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Step.Note = value;
            return Edited();
        }, Step.Note));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the field row and then the article, so the dialog below renders as a sibling of
        // the article.
        builder.CloseElement();
        builder.CloseElement();

        if (_isRemoveOpen)
        {
            builder.OpenComponent<ConfirmDialog>(108);
            builder.AddComponentParameter(109, "Title", "Remove " + DisplayTitle + "?");
            builder.AddComponentParameter(110, "ConfirmLabel", "Remove step");
            builder.AddComponentParameter(111, "IsDestructive", true);
            // The Remove button's own id is passed as `ReturnFocusID`, which ties the dialog to
            // the button that opened it.
            builder.AddComponentParameter(112, "ReturnFocusID", Prefix + "remove");
            builder.AddComponentParameter(113, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
            // Cancelling only clears the flag; the step and `OnRemove` are left untouched.
            builder.AddComponentParameter(114, "OnCancel", EventCallback.Factory.Create(this, () =>
            {
                _isRemoveOpen = false;
            }));
            builder.AddAttribute(115, "Message", (RenderFragment)(message =>
                message.AddContent(116,
                    "The step, its purpose, its done-when text and its note are removed from this presentation.")));
            builder.CloseComponent();
        }
    }
}
