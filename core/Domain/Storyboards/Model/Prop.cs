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
