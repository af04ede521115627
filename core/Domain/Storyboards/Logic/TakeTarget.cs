namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The thing a take is made for: what kind of slot it fills, and the record that holds the slot.</summary>
public sealed record TakeTarget(TakeTargetKind Kind, Guid SubjectID);

/// <summary>The kinds of slot a take can fill.</summary>
public enum TakeTargetKind
{
    /// <summary>A shot's clip, made by generation.</summary>
    Keyframe,

    /// <summary>A shot's start image.</summary>
    KeyframeImage,

    /// <summary>A shot's file, put in its video slot.</summary>
    KeyframeVideo,

    /// <summary>
    /// The picture of one part of a record: a character's outfit, a view of a location or a state
    /// of a prop, named by that part's own ID.
    /// </summary>
    Picture,

    /// <summary>A character's three-panel sheet.</summary>
    Character,

    /// <summary>A location's reference image.</summary>
    Place,

    /// <summary>A prop's reference image.</summary>
    Thing,

    /// <summary>
    /// A clip of the storyboard as a whole rather than of one shot, such as one carried over into
    /// it, recorded against the storyboard itself. It fills no slot.
    /// </summary>
    BaseClip,

    // Other names the panels use for the kinds above. Each is set to its kind, so a value added
    // after them must be given its own number.
    /// <summary>The character panels' name for <see cref="Character"/>: a character's three-panel sheet.</summary>
    CharacterSheet = Character,

    /// <summary>The character panels' name for <see cref="Picture"/> where the part is an outfit.</summary>
    CharacterVariant = Picture,

    /// <summary>The outfit chips' name for <see cref="Picture"/> where the part is an outfit.</summary>
    Variant = Picture,

    /// <summary>The location panels' name for <see cref="Place"/>: a location's reference image.</summary>
    Location = Place,

    /// <summary>The backdrop prompt's name for <see cref="Place"/>: a location's reference image.</summary>
    LocationBackdrop = Place,

    /// <summary>The location panels' name for <see cref="Picture"/> where the part is a view.</summary>
    LocationView = Picture,

    /// <summary>The prop panels' name for <see cref="Thing"/>: a prop's reference image.</summary>
    Prop = Thing,

    /// <summary>The prop panels' name for <see cref="Picture"/> where the part is a state.</summary>
    PropState = Picture,

    /// <summary>The shot screen's name for <see cref="KeyframeImage"/>: a shot's start image.</summary>
    StartImage = KeyframeImage,

    /// <summary>The next step's name for <see cref="Keyframe"/>: a generated shot's one result, its clip.</summary>
    ShotImage = Keyframe,
}
