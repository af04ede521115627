using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;


namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The line shown while the Base prompt has no style, with a button that goes to the Base
/// prompt. A present style shows nothing.
/// </summary>
public partial class StyleMissingLine : ComponentBase
{
    #region fields

    /// <summary>The Base prompt whose style the line reads.</summary>
    [Parameter, EditorRequired]
    public BasePrompt BasePrompt { get; set; } = default!;

    /// <summary>The line's id, which a control can point at to be described by it.</summary>
    [Parameter, EditorRequired]
    public string ID { get; set; } = "";

    /// <summary>Fires when the Go-to-Base-prompt button is pressed.</summary>
    [Parameter]
    public EventCallback OnGoToBasePrompt { get; set; }
    #endregion

    #region behavior

    /// <summary>
    /// The id the standing control should point at: <c>ID</c> while the line is standing, none
    /// once it is filled, so the control does not point at a message that is no longer there.
    /// </summary>
    /// <param name="basePrompt">The Base prompt the line reads.</param>
    /// <param name="id">The element's id.</param>
    /// <returns>The id, or none while the prompt has a style.</returns>
    public static string? DescribedByFor(BasePrompt basePrompt, string id) =>
        string.IsNullOrWhiteSpace(basePrompt.Style) ? id : null;
    #endregion

}
