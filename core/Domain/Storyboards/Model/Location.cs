using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A place the storyboard's shots are set in, with its reference image and its views.</summary>
public sealed class Location : PersistableEntityMinimal
{
    /// <summary>What the place is called.</summary>
    public string Name { get; set; } = "";

    /// <summary>The prompt the place's reference image, its backdrop, is made from.</summary>
    public string BackdropPrompt { get; set; } = "";

    /// <summary>The writer's own notes on the place; not part of any prompt.</summary>
    public string Notes { get; set; } = "";

    /// <summary>
    /// The place's lighting, the default for every shot set here; blank follows the base prompt.
    /// </summary>
    public string Lighting { get; set; } = "";

    /// <summary>The place's mood, the default for every shot set here; blank follows the base prompt.</summary>
    public string Mood { get; set; } = "";

    /// <summary>
    /// The line and background colours the backdrop, its views and the shots set here are drawn in;
    /// null until a colour is first written.
    /// </summary>
    public LocationTint? Tint { get; set; }

    /// <summary>The place's reference image, where one is linked.</summary>
    public Guid? ReferenceMediaItemID { get; set; }

    /// <summary>What the texts read when the reference image was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }

    /// <summary>The place seen from other sides, each with its own picture.</summary>
    public List<LocationView> Views { get; set; } = [];
}

/// <summary>One view of a place, with its picture.</summary>
public sealed class LocationView : PersistableEntityMinimal
{
    /// <summary>What the view is called, such as "by the window".</summary>
    public string Name { get; set; } = "";

    /// <summary>The prompt the view's picture is made from: only what differs from the main image.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The view's own lighting; blank follows the location.</summary>
    public string Lighting { get; set; } = "";

    /// <summary>The view's own mood; blank follows the location.</summary>
    public string Mood { get; set; } = "";

    /// <summary>The view's picture, where one is linked.</summary>
    public Guid? MediaItemID { get; set; }

    /// <summary>What the texts read when the view's picture was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }
}

/// <summary>
/// The two colours a place is drawn in, such as dark blue lines on a pale background. Both are
/// needed: with one blank, no colour is put in the prompts.
/// </summary>
public sealed class LocationTint
{
    /// <summary>The colour of the drawn lines, as hex such as "#1f2a44"; blank for none.</summary>
    public string LineColour { get; set; } = "";

    /// <summary>The colour of the background, as hex such as "#f4efe6"; blank for none.</summary>
    public string BackgroundColour { get; set; } = "";
}
