/*
 * Renders an inline mark for whether something is met: a check glyph or a dash glyph, followed by
 * a word. The state is also carried by an is-met or is-missing class. The glyphs are hidden from
 * assistive technology, so the word is what gets announced.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

// One attachment's state as a word and a glyph — never colour alone.
public class MetMark : ComponentBase
{
    [Parameter] public bool IsMet { get; set; }

    // The word shown beside the glyph; without it the mark says "Met" or "Missing".
    [Parameter] public string? Text { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "vp-met-mark " + (IsMet ? "is-met" : "is-missing"));

        // Each branch uses its own sequence number, so the renderer treats the two glyphs as
        // different content.
        if (IsMet)
        {
            builder.AddMarkupContent(2,
                "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3.5 8.5l3 3 6-7\"></path></svg>");
        }
        else
        {
            builder.AddMarkupContent(3,
                "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M4 8h8\"></path></svg>");
        }

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "vp-met-word");
        // Text, when given, replaces the default word entirely. For example, PromptAttachmentRow
        // passes "Missing · " so its Go button reads on from the mark.
        builder.AddContent(6, Text ?? (IsMet ? "Met" : "Missing"));
        builder.CloseElement();

        builder.CloseElement();
    }
}
