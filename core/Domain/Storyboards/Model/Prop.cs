using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A thing that appears in the storyboard's shots, with its reference image and its states.</summary>
public sealed class Prop : PersistableEntityMinimal
{
    /// <summary>What the thing is called.</summary>
    public string Name { get; set; } = "";

    /// <summary>How the thing looks, in the writer's words.</summary>
    public string Look { get; set; } = "";

    /// <summary>How big the thing is, in the writer's words.</summary>
    public string Size { get; set; } = "";

    /// <summary>What the thing is, for the people planning the video; it is never sent to the image tool.</summary>
    public string Description { get; set; } = "";

    /// <summary>What must never be shown of the thing, such as text on it, added to every shot that holds it.</summary>
    public string Never { get; set; } = "";

    /// <summary>Whether the thing follows the storyboard's colour rule, or is always in colour or in black and white.</summary>
    public PropColourRule ColourRule { get; set; }

    /// <summary>The prompt the thing's reference image is made from.</summary>
    public string PropPrompt { get; set; } = "";

    /// <summary>The thing's reference image, where one is linked.</summary>
    public Guid? ReferenceMediaItemID { get; set; }

    /// <summary>What the texts read when the reference image was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }

    /// <summary>The thing in other states, such as broken, each with its own picture.</summary>
    public List<PropState> States { get; set; } = [];
}

/// <summary>One state of a thing, with its picture.</summary>
public sealed class PropState : PersistableEntityMinimal
{
    /// <summary>What the state is called, such as "open".</summary>
    public string Name { get; set; } = "";

    /// <summary>The prompt the state's picture is made from.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The state's picture, where one is linked.</summary>
    public Guid? MediaItemID { get; set; }

    /// <summary>What the texts read when the state's picture was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }
}

/// <summary>
/// How a thing is coloured, in its own pictures and in every shot that holds it: as the storyboard's
/// colour rule says, or always in colour, or in black and white whatever the rule says.
/// </summary>
public enum PropColourRule
{
    /// <summary>As the storyboard's colour rule says; the default.</summary>
    FollowStoryboard,

    /// <summary>In colour, even while the storyboard's colour rule is on.</summary>
    AlwaysColour,

    /// <summary>In black and white.</summary>
    BlackAndWhite,
}
