using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Changes to a location's views, the same place drawn differently, and to the shots that use
/// them.
/// </summary>
public static class LocationViews
{
    /// <summary>Adds a view with the name to the end of the location's views, and returns it.</summary>
    public static LocationView Add(Location location, string name)
    {
        var view = new LocationView
        {
            _id = Guid.NewGuid(),
            Name = name,
        };
        location.Views.Add(view);
        return view;
    }

    /// <summary>
    /// Removes the view and its prompt from the location. The shots that used it go back to the
    /// location's main image. Nothing changes where there is no such location or view.
    /// </summary>
    public static void Remove(Storyboard storyboard, Guid locationID, Guid viewID)
    {
        var location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID);
        if (location is null || location.Views.RemoveAll(view => view._id == viewID) == 0)
        {
            return;
        }

        BackToMain(storyboard, viewID);
    }

    /// <summary>
    /// Removes the location's main view by making one of its views the main: the view's picture
    /// becomes the main image (none when it has none), its own prompt is dropped, and the backdrop
    /// prompt stays with the main. The shots on the main go on to use the new main image, and
    /// those that used the view now use the main. Nothing changes where there is no such location
    /// or view.
    /// </summary>
    public static void ReplaceMain(Storyboard storyboard, Guid locationID, Guid replacementViewID)
    {
        var location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID);
        var view = location?.Views.FirstOrDefault(candidate => candidate._id == replacementViewID);
        if (location is null || view is null)
        {
            return;
        }

        location.ReferenceMediaItemID = view.MediaItemID;
        location.Views.Remove(view);
        BackToMain(storyboard, replacementViewID);
    }

    /// <summary>How many shots are set at the location and use its main image rather than a view.</summary>
    public static int ShotsOnMain(Storyboard storyboard, Guid locationID) =>
        storyboard.Keyframes.Count(shot => shot.LocationID == locationID && shot.LocationViewID is null);

    /// <summary>Sends the shots that use the view back to its location's main image.</summary>
    private static void BackToMain(Storyboard storyboard, Guid viewID)
    {
        foreach (var shot in storyboard.Keyframes.Where(shot => shot.LocationViewID == viewID))
        {
            shot.LocationViewID = null;
        }
    }
}
