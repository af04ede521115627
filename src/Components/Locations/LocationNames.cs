using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

/// <summary>
/// The single place a location row and a location view turn into the names shown in the storyboard UI. A
/// blank name falls back to the literal <c>Unnamed location</c> / <c>Unnamed view</c>.
/// </summary>
public static class LocationNames
{
    /// <summary>
    /// The displayed name of a <paramref name="location"/> — its <see cref="Location.Name"/>, or
    /// <c>Unnamed location</c> when that is blank.
    /// </summary>
    /// <param name="location">The location whose name is wanted.</param>
    /// <returns>The display name, never empty.</returns>
    public static string Of(Location location)
    {
        // Whitespace-only counts as blank. A real name is shown trimmed, so "  Kitchen " becomes
        // "Kitchen".
        if (!string.IsNullOrWhiteSpace(location.Name))
            return location.Name.Trim();
        return "Unnamed location";
    }

    /// <summary>
    /// The displayed name of a <paramref name="view"/> of a location — its <see cref="LocationView.Name"/>,
    /// or <c>Unnamed view</c> when that is blank.
    /// </summary>
    /// <param name="view">The view whose name is wanted.</param>
    /// <returns>The display name, never empty.</returns>
    public static string ViewOf(LocationView view)
    {
        // Same rule as for locations: whitespace-only is blank, and a real name is trimmed.
        if (!string.IsNullOrWhiteSpace(view.Name))
            return view.Name.Trim();
        // Always non-empty, so View never shows an empty half around the " · ".
        return "Unnamed view";
    }

    /// <summary>
    /// The full displayed name of a <paramref name="view"/> — the location's name followed by the view's
    /// (<c>"{location} · {view}"</c>), each falling back to its own <c>Unnamed …</c>.
    /// </summary>
    /// <param name="location">The location the view belongs to.</param>
    /// <param name="view">The view.</param>
    /// <returns>The composed display name.</returns>
    public static string View(Location location, LocationView view) => $"{Of(location)} · {ViewOf(view)}";
}
