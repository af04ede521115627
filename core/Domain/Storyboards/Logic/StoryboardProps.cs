using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Changes to a storyboard's props and their states that reach into its shots: a removed prop
/// leaves the shots that held it, and a shot showing a removed state shows the prop's main look.
/// </summary>
public static class StoryboardProps
{
    /// <summary>Adds a state of the given name at the end of the prop's states and hands it back.</summary>
    public static PropState AddState(Prop prop, string name)
    {
        var state = new PropState { _id = Guid.NewGuid(), Name = name };
        prop.States.Add(state);
        return state;
    }

    /// <summary>How many shots hold the prop, in any of its looks.</summary>
    public static int CardsUsing(Storyboard storyboard, Guid id) =>
        storyboard.Keyframes.Count(shot => shot.Props.Any(link => link.PropID == id));

    /// <summary>How many shots show a prop in the state.</summary>
    public static int CardsUsingState(Storyboard storyboard, Guid id) =>
        storyboard.Keyframes.Count(shot => shot.Props.Any(link => link.PropStateID == id));

    /// <summary>Removes the prop from the storyboard and from every shot that holds it.</summary>
    public static void Remove(Storyboard storyboard, Guid propID)
    {
        storyboard.Props.RemoveAll(prop => prop._id == propID);
        foreach (var shot in storyboard.Keyframes)
        {
            shot.Props.RemoveAll(link => link.PropID == propID);
        }
    }

    /// <summary>
    /// Removes one state of the prop. The shots that showed the prop in it keep the prop, in its
    /// main look.
    /// </summary>
    public static void RemoveState(Storyboard storyboard, Guid propID, Guid stateID)
    {
        if (storyboard.Props.FirstOrDefault(prop => prop._id == propID) is not { } owner)
        {
            return;
        }

        owner.States.RemoveAll(state => state._id == stateID);
        foreach (var shot in storyboard.Keyframes)
        {
            for (var index = 0; index < shot.Props.Count; index++)
            {
                if (shot.Props[index] is { } link && link.PropID == propID && link.PropStateID == stateID)
                {
                    shot.Props[index] = link with { PropStateID = null };
                }
            }
        }
    }
}
