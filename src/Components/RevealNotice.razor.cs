using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components;

public partial class RevealNotice : ComponentBase
{
    /// <summary>
    /// Rendered as the span's id, so it must be unique on the page.
    /// </summary>
    [Parameter] [EditorRequired] public string ID { get; set; } = "";

    /// <summary>
    /// The notice's text. Empty leaves the region in place but silent;
    /// anything else speaks it and carries the error treatment.
    /// </summary>
    [Parameter] public string? Message { get; set; }
}
