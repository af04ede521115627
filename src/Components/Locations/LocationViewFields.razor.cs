using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

/// <summary>
/// A location view's own lighting, mood, and name.
///
/// The fields' blank text follows
/// <see cref="KeyframeLook.InheritedByView"/>, which reads the base
/// prompt and the location.
/// </summary>
public partial class LocationViewFields: BlurCommitEditor
{
    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    [Parameter, EditorRequired]
    public Location Location { get; set; } = null!;

    [Parameter, EditorRequired]
    public LocationView View { get; set; } = null!;

    /// <summary>
    /// Formatting the view's Guid with "N" gives 32 hex digits without hyphens, so every element ID
    /// is unique per view and usable in label "for" and aria references.
    /// </summary>
    private string Prefix => $"locview-{View._id:N}-";

    private string LookHintID => $"{Prefix}look-hint";

    /// <summary>
    /// Recomputed on each render from the base prompt and location, so blank fields always show the
    /// current inherited lighting and mood.
    /// </summary>
    private KeyframeLook Inherited => KeyframeLook.InheritedByView(Storyboard.BasePrompt, Location);

    /// <summary>
    /// The view is updated before Edited runs.
    /// </summary>
    private Task LightingTyped(string text) { View.Lighting = text; return Edited(); }
    private Task MoodTyped(string text) { View.Mood = text; return Edited(); }
}
