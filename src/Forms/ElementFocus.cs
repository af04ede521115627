using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Forms;

/// <summary>
/// <see cref="ElementReference.FocusAsync"/> asks the browser to focus an element.
/// </summary>
public static class ElementFocus
{
    /// <summary>
    /// Every exception is swallowed, so focusing is best effort and the returned task never faults.
    /// </summary>
    public static async Task TryFocus(this ElementReference element)
    {
        try
        {
            await element.FocusAsync();
        }
        catch (Exception)
        {
        }
    }
}
