/*
 * Renders one presentation as a single link card that leads to `presentations/{id}`. The card
 * shows the prospect as its title, then a details block with the purpose, a status pill, the
 * friendly id, an optional due date and a next-step line. The anchor's `aria-describedby` and the
 * details span's `id` both come from `DetailsID`, so they always match. Every element gets a fixed
 * sequence number written in the source, so the due block keeps its numbers whether or not it
 * renders.
 */
using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

public class PresentationCard : ComponentBase
{
    [Parameter, EditorRequired] public Presentation Presentation { get; set; } = null!;

    /// <summary>
    /// Built from the presentation's id in its N format, so each card on a page gets its own
    /// details id for the anchor to reference.
    /// </summary>
    private string DetailsID => $"vp-presentation-{Presentation._id:N}-details";

    /// <summary>
    /// A null, empty or whitespace-only prospect shows the placeholder. Any other prospect is
    /// trimmed, so "  Spring launch " is shown as "Spring launch".
    /// </summary>
    private string ProspectText =>
        string.IsNullOrWhiteSpace(Presentation.Prospect)
            ? "No prospect yet"
            : Presentation.Prospect.Trim();

    private string PurposeText =>
        string.IsNullOrWhiteSpace(Presentation.Purpose)
            ? "No purpose written yet."
            : Presentation.Purpose.Trim();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "vp-presentation-card");
        builder.AddAttribute(2, "href", $"presentations/{Presentation._id}");
        builder.AddAttribute(3, "aria-describedby", DetailsID);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "vp-presentation-card-title");
        builder.AddContent(6, ProspectText);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "id", DetailsID);
        builder.AddAttribute(10, "class", "vp-presentation-card-details");

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "vp-presentation-card-purpose");
        builder.AddContent(13, PurposeText);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "vp-presentation-card-meta");

        builder.OpenElement(17, "span");
        // The modifier class is the lower-cased name of the status value. For example, a status
        // named Draft gives "vp-status-draft", next to the shared "vp-status-pill" class.
        builder.AddAttribute(18, "class",
            "vp-status-pill vp-status-" + Presentation.Status.ToString().ToLowerInvariant());
        builder.AddContent(19, PresentationStatusNames.For(Presentation.Status));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "vp-friendly-id");
        builder.AddContent(23, Presentation.FriendlyID);
        builder.CloseElement();

        // The due span is written only when `DueDate` has a value. The date uses the invariant
        // culture, so it shows as day, abbreviated English month and four-digit year in every user
        // locale.
        if (Presentation.DueDate is { } due)
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "vp-presentation-card-due");
            builder.AddContent(26, "Due ");
            builder.AddContent(27, due.ToString("d MMM yyyy", CultureInfo.InvariantCulture));
            builder.CloseElement();
        }

        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "vp-presentation-card-next");
        builder.AddContent(30, PresentationStepsEditor.NextLine(VideoProjectSteps.Next(Presentation)));
        builder.CloseElement();

        // Closes, in order, the meta span, the details span and the anchor.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
