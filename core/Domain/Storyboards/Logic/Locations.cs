using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Changes to a storyboard's list of locations that reach into its shots.</summary>
public static class Locations
{
    /// <summary>
    /// Removes the location, with its views and their prompts, from the storyboard. The shots set
    /// there lose their location and view. Images in the folder are not touched.
    /// </summary>
    public static void Remove(Storyboard storyboard, Guid locationID)
    {
        storyboard.Locations.RemoveAll(location => location._id == locationID);

        foreach (var shot in storyboard.Keyframes.Where(shot => shot.LocationID == locationID))
        {
            shot.LocationID = null;
            shot.LocationViewID = null;
        }
    }
}
