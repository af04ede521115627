using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A place the storyboard's shots are set in, with its reference image and its views.</summary>
public sealed class Location : PersistableEntityMinimal
{
    /// <summary>What the place is called.</summary>
    public string Name { get; set; } = "";

    /// <summary>The prompt the place's reference image, its backdrop, is made from.</summary>
    public string BackdropPrompt { get; set; } = "";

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

    /// <summary>The prompt the view's picture is made from.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The view's picture, where one is linked.</summary>
    public Guid? MediaItemID { get; set; }

    /// <summary>What the texts read when the view's picture was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }
}
