/*
 * Renders one location as a card, derived from BlurCommitEditor, and passes make-current, remove
 * and reference-image actions up to the parent through callbacks.
 */
using System;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

public partial class LocationCard : BlurCommitEditor
{
    [Parameter, EditorRequired] public Location Location { get; set; }
    [Parameter] public bool IsCurrent { get; set; }
    [Parameter] public MediaItem ReferenceImage { get; set; }
    [Parameter] public EventCallback OnMakeCurrent { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnPickReference { get; set; }
    [Parameter] public EventCallback OnClearReference { get; set; }

    /// <summary>
    /// The id in "N" format is 32 hex digits without hyphens, so each location gets its own
    /// "loc-…-" prefix.
    /// </summary>
    private string Prefix => "loc-" + Location._id.ToString("N") + "-";
    /// <summary>
    /// A null or whitespace-only name shows the placeholder; otherwise the name is shown trimmed.
    /// </summary>
    private string DisplayName => string.IsNullOrWhiteSpace(Location.Name) ? "Unnamed location" : Location.Name.Trim();

    private bool _isRemoveOpen;

    /// <summary>
    /// If the location is already current, the parent is not notified again.
    /// </summary>
    private Task MakeCurrent() => IsCurrent ? Task.CompletedTask : OnMakeCurrent.InvokeAsync();

    private async Task ConfirmRemove()
    {
        await OnRemove.InvokeAsync();
        // The dialog flag clears only after the parent's remove finishes; if that throws, it stays
        // open.
        _isRemoveOpen = false;
    }
}
