using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a shot is set: its location and, where it uses one, a view of that location.</summary>
public static class KeyframeLocation
{
    /// <summary>
    /// Sets the shot's location and view together. A view belongs to its location, so it is kept only
    /// while the storyboard's location holds it; otherwise the shot uses the location's main image.
    /// </summary>
    public static void Set(Storyboard storyboard, Keyframe keyframe, Guid? locationID, Guid? locationViewID)
    {
        keyframe.LocationID = locationID;
        keyframe.LocationViewID = locationViewID is { } viewID
            && storyboard.Locations.Any(location => location._id == locationID
                && location.Views.Any(view => view._id == viewID))
                ? viewID
                : null;
    }

    /// <summary>
    /// The view of its location the shot is drawn in; null when it uses the location's main image,
    /// or when its location or view no longer exists.
    /// </summary>
    public static LocationView? ViewOf(Storyboard storyboard, Keyframe keyframe) =>
        keyframe.LocationViewID is { } viewID
            ? storyboard.Locations.FirstOrDefault(location => location._id == keyframe.LocationID)
                ?.Views.FirstOrDefault(view => view._id == viewID)
            : null;
}
