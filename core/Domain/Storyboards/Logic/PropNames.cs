using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The rule for the names of props and their states: no two props of a storyboard share a name,
/// nor two states of one prop, since the names tell them apart in the shots and in the names of
/// the files made for them.
/// </summary>
public static class PropNames
{
    /// <summary>
    /// Why the prop's name, or the name of one of its states, clashes, or null when none does. Names
    /// are compared trimmed and regardless of case; a blank name clashes with nothing. The prop
    /// itself is told apart from the storyboard's other props by its ID, so it may already be among
    /// them.
    /// </summary>
    public static string? Refusal(Storyboard storyboard, Prop prop)
    {
        var name = prop.Name.Trim();
        if (name.Length > 0
            && storyboard.Props.Any(other => other._id != prop._id && IsSame(other.Name, name)))
        {
            return $"There is already a prop called {name}.";
        }

        for (var index = 0; index < prop.States.Count; index++)
        {
            var stateName = prop.States[index].Name.Trim();
            if (stateName.Length > 0 && prop.States.Take(index).Any(earlier => IsSame(earlier.Name, stateName)))
            {
                var propName = name.Length > 0 ? name : "This prop";
                return $"{propName} already has a state called {stateName}.";
            }
        }

        return null;
    }

    /// <summary>Whether a name, trimmed, is the other regardless of case.</summary>
    private static bool IsSame(string name, string trimmed) =>
        string.Equals(name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase);
}
