using System.Globalization;
using System.Linq;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// The card that tells an editor a line's text changed after its picture was
/// made.
///
/// It is drawn only when <see cref="PictureStamps.ChangeOf"/> finds a change
/// for the record. A record without a change draws nothing.
///
/// <para>
/// What it shows is the word diff: each field that changed, what it read when
/// the picture was made, and what it reads now, plus who changed it and when,
/// if that is known.
/// </para>
///
/// <para>
/// <b>I checked, the picture matches</b> raises <see cref="OnConfirm"/>.
/// <b>Make a new picture</b> raises <see cref="OnMakeNewPicture"/> and is drawn
/// only when a handler is set.
/// </para>
/// </summary>
public class PictureOutOfDateNotice : ComponentBase
{
    // Each field value is shortened to this many characters if it is longer.
    private const int MaxDiffLength = 300;

    /// <summary>
    /// The record this card speaks about. Nothing is drawn when it is unset or
    /// when its picture is current.
    /// </summary>
    [Parameter] public PictureRecord? Record { get; set; }

    /// <summary>
    /// The id of the card's root element; the buttons' ids are derived from it.
    /// </summary>
    [Parameter, EditorRequired] public string ID { get; set; } = "";

    /// <summary>What the check is about, for the screen reader's name of the button.</summary>
    [Parameter] public string Subject { get; set; } = "";

    /// <summary>I checked, the picture matches.</summary>
    [Parameter] public EventCallback OnConfirm { get; set; }

    /// <summary>
    /// Makes a new picture. The button is drawn only when this is set.
    /// </summary>
    [Parameter] public EventCallback OnMakeNewPicture { get; set; }

    /// <summary>Joins the distinct labels of the changed fields as "a, b and c".</summary>
    private static string FieldNames(PictureChange change)
    {
        // A label shared by several changed fields is named once here, though the diff below still
        // lists every field.
        var names = change.Fields
            .Select(field => field.Label)
            .Distinct()
            .ToList();

        // With labels Title, Caption and Voice this gives "Title, Caption and Voice"; one label is
        // returned as it is, and no labels give "".
        return names.Count > 1
            ? $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}"
            : names.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Shows a value, shortened if it is long, or "(empty)" when it is empty.
    /// </summary>
    private static string Shortened(string text)
    {
        // Null is shown as "(empty)" too, so the diff never draws a blank side.
        if (string.IsNullOrEmpty(text))
            return "(empty)";

        // Text of exactly 300 characters is kept whole. For 450 characters, the first 300 are
        // kept, trailing spaces are trimmed, and "…" is appended.
        return text.Length > MaxDiffLength ? text[..MaxDiffLength].TrimEnd() + "…" : text;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once, so the change check and the drawing below use the same record.
        var record = Record;
        // ChangeOf is called only with a record, and no change means nothing is drawn at all.
        var change = record is not null ? PictureStamps.ChangeOf(record) : null;
        if (record is null || change is null) return;

        // Sequence numbers are fixed literals so the renderer can match elements between renders;
        // they must not be computed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", ID);
        builder.AddAttribute(2, "class", "vp-callout vp-callout-warning vp-picture-notice");
        // A status role lets screen readers announce the card when it appears, without moving
        // focus.
        builder.AddAttribute(3, "role", "status");
        builder.AddAttribute(4, "data-picture-out-of-date", record.ID);

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "vp-picture-notice-lead");
        builder.AddContent(7, "The ");
        builder.AddContent(8, FieldNames(change));
        builder.AddContent(9, " text changed after this picture was made. Check that the picture still matches.");
        builder.CloseElement();

        // Keeps the whitespace a markup template would leave between these blocks.
        builder.AddMarkupContent(10, "\n        ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "vp-picture-notice-diff");
        // Fields are drawn in the order the change lists them; numbers 13 to 30 repeat for each
        // one.
        foreach (var field in change.Fields)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "vp-picture-notice-field");
            builder.AddAttribute(15, "data-picture-field", field.Field);

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "vp-field-label");
            builder.AddContent(18, field.Label);
            builder.CloseElement();

            builder.AddMarkupContent(19, "\n                    ");
            builder.OpenElement(20, "del");
            builder.AddAttribute(21, "class", "vp-picture-notice-was");
            builder.AddAttribute(22, "data-picture-was");
            // The hidden word says which side is old, so the meaning does not rest on
            // strike-through styling alone.
            builder.AddMarkupContent(23, "<span class=\"vp-visually-hidden\">Was: </span>");
            builder.AddContent(24, Shortened(field.Was));
            builder.CloseElement();

            builder.AddMarkupContent(25, "\n                    ");
            builder.OpenElement(26, "ins");
            builder.AddAttribute(27, "class", "vp-picture-notice-now");
            builder.AddAttribute(28, "data-picture-now");
            builder.AddMarkupContent(29, "<span class=\"vp-visually-hidden\">Now: </span>");
            builder.AddContent(30, Shortened(field.Now));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // Who changed the text, and when, if that is known.
        if (!string.IsNullOrWhiteSpace(change.ChangedBy))
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "vp-hint vp-picture-notice-who");
            builder.AddAttribute(33, "data-picture-changed-by", change.ChangedBy);
            builder.OpenElement(34, "span");
            builder.AddContent(35, "Changed by ");
            builder.AddContent(36, change.ChangedBy);
            builder.CloseElement();
            if (change.ChangedAt is { } changedAt)
            {
                builder.OpenElement(37, "time");
                // Machines read UTC in round-trip form, while people see local time in the current
                // culture: month, day and 12-hour time, with no year.
                builder.AddAttribute(38, "datetime", changedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                builder.AddContent(39, changedAt.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "vp-picture-notice-actions");

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "id", ID + "-confirm");
        builder.AddAttribute(45, "class", "vp-btn vp-btn-tiny vp-picture-notice-confirm");
        builder.AddAttribute(46, "data-picture-action", "confirm");
        builder.AddAttribute(47, "title", "Clears this note. Changes nothing else.");
        // This replaces the visible text for screen readers; Subject tells several cards' buttons
        // apart, and an empty Subject leaves a leading ": ".
        builder.AddAttribute(48, "aria-label", Subject + ": I checked, the picture matches");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
        builder.AddContent(50, "I checked: picture matches");
        builder.CloseElement();

        // HasDelegate is false unless the parent bound a handler.
        if (OnMakeNewPicture.HasDelegate)
        {
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "id", ID + "-make-new");
            builder.AddAttribute(54, "class", "vp-btn vp-btn-tiny vp-picture-notice-make-new");
            builder.AddAttribute(55, "data-picture-action", "make-new");
            builder.AddAttribute(56, "aria-label", Subject + ": make a new picture");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMakeNewPicture));
            builder.AddContent(58, "Make a new picture");
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseElement();
    }
}
