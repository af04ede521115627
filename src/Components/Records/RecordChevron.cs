using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// A chevron drawn as an inline SVG, pointing right.
///
/// It is hidden from assistive technology and takes the current text colour.
/// Its size is 1em, so it follows the surrounding text.
/// </summary>
public class RecordChevron : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Fixed markup in a 16 by 16 box, so the path and stroke scale with the 1em size; it is
        // passed through unescaped.
        builder.AddMarkupContent(0,
            """
            <svg class="vp-record-chevron" aria-hidden="true" focusable="false" width="1em" height="1em" viewBox="0 0 16 16" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"><path d="M6 4l4 4-4 4"></path></svg>
            """);
    }
}
