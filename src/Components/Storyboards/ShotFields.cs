/*
 * Holds the detail panel's editable copy of one keyframe's fields, split between the nine
 * constructor values and the init-only cast, props, location, look and making fields. Of copies a
 * keyframe into a new instance. The custom Equals compares that copy against a later one field by
 * field, with the cast and props compared by their contents rather than by reference, so the
 * comparison detects real edits. ApplyTo writes every field back onto the keyframe and needs the
 * storyboard only for the location step.
 */
using System.Collections.Immutable;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The storyboard/shot/frame fields the detail panel edits — the
/// keyframe's own fields plus who stars, the location view, and the
/// shooting notes. Baselined at load and reverted on cancel.
/// </summary>
public sealed record ShotFields(
    string Label,
    string ShotType,
    string Angle,
    string Motion,
    string CameraMovement,
    string Transition,
    KeyframeSource? Source,
    string SourceReference,
    KeyframeStatus Status)
{
    /// <summary>
    /// An empty set — every field unset.
    /// </summary>
    public static ShotFields Empty { get; } = new(
        "",
        "",
        "",
        "",
        "",
        "",
        Source: null,
        "",
        KeyframeStatus.Todo);

    /// <summary>
    /// Initialized to an empty array rather than left at the default value. A default
    /// ImmutableArray throws on Length and SequenceEqual, so without this a set built without a
    /// cast, such as Empty, could not be compared or hashed.
    /// </summary>
    public ImmutableArray<KeyframeCharacter> Characters { get; init; } = [];
    public bool NoOneOnScreen { get; init; }
    public ImmutableArray<KeyframeProp> Props { get; init; } = [];
    public Guid? LocationID { get; init; }
    public Guid? LocationViewID { get; init; }
    public string Lighting { get; init; } = "";
    public string Mood { get; init; } = "";
    public KeyframeMaking? Making { get; init; }
    public string VideoMadeWith { get; init; } = "";
    public bool WithAudio { get; init; }
    /// <summary>
    /// New sets start at Draft, as they do for a brand-new set such as Empty; Of overwrites this
    /// with the keyframe's own quality.
    /// </summary>
    public ClipQuality ClipQuality { get; init; } = ClipQuality.Draft;

    /// <summary>The panel's editable copy of what the frame holds today.</summary>
    public static ShotFields Of(Keyframe keyframe) => new(
        keyframe.Label,
        keyframe.ShotType,
        keyframe.Angle,
        keyframe.Motion,
        keyframe.CameraMovement,
        keyframe.Transition,
        keyframe.Source,
        keyframe.SourceReference,
        keyframe.Status)
    {
        Characters = [.. keyframe.Characters],
        NoOneOnScreen = keyframe.NoOneOnScreen,
        Props = [.. keyframe.Props],
        LocationID = keyframe.LocationID,
        LocationViewID = keyframe.LocationViewID,
        Lighting = keyframe.Lighting,
        Mood = keyframe.Mood,
        Making = keyframe.Making,
        VideoMadeWith = keyframe.VideoMadeWith,
        WithAudio = keyframe.WithAudio,
        ClipQuality = keyframe.ClipQuality,
    };

    /// <summary>Writes the panel's copy back onto the keyframe.</summary>
    public void ApplyTo(Storyboard storyboard, Keyframe keyframe)
    {
        // Writes every field the panel holds, so cancelling by reapplying an earlier copy restores
        // all of them, not just the changed ones.
        keyframe.Label = Label;
        keyframe.ShotType = ShotType;
        keyframe.Angle = Angle;
        keyframe.Motion = Motion;
        keyframe.CameraMovement = CameraMovement;
        keyframe.Transition = Transition;
        keyframe.Source = Source;
        keyframe.SourceReference = SourceReference;
        keyframe.Status = Status;
        // Spreading builds a fresh collection for the keyframe, so the keyframe never holds the
        // panel's own array.
        keyframe.Characters = [.. Characters];
        keyframe.NoOneOnScreen = NoOneOnScreen;
        keyframe.Props = [.. Props];
        // Location and view are set together through KeyframeLocation.Set with the storyboard,
        // instead of by plain assignment like the other fields.
        KeyframeLocation.Set(storyboard, keyframe, LocationID, LocationViewID);
        keyframe.Lighting = Lighting;
        keyframe.Mood = Mood;
        keyframe.Making = Making;
        keyframe.VideoMadeWith = VideoMadeWith;
        keyframe.WithAudio = WithAudio;
        keyframe.ClipQuality = ClipQuality;
    }

    /// <summary>Compares field by field, the cast and props by their contents.</summary>
    public bool Equals(ShotFields? other) =>
        other is not null
        && Label == other.Label
        && ShotType == other.ShotType
        && Angle == other.Angle
        && Motion == other.Motion
        && CameraMovement == other.CameraMovement
        && Transition == other.Transition
        && Source == other.Source
        && SourceReference == other.SourceReference
        && Status == other.Status
        && Characters.SequenceEqual(other.Characters)
        && Props.SequenceEqual(other.Props)
        && NoOneOnScreen == other.NoOneOnScreen
        && LocationID == other.LocationID
        && LocationViewID == other.LocationViewID
        && Lighting == other.Lighting
        && Mood == other.Mood
        && Making == other.Making
        && VideoMadeWith == other.VideoMadeWith
        && WithAudio == other.WithAudio
        && ClipQuality == other.ClipQuality;

    /// <summary>
    /// HashCode.Combine takes at most eight values, hence the nesting. The cast counts only by its
    /// length and props not at all. This stays consistent with Equals, because equal sequences
    /// always have equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        HashCode.Combine(Label, ShotType, Angle, Motion, CameraMovement, Transition, Source, SourceReference),
        Status,
        Characters.Length,
        NoOneOnScreen,
        HashCode.Combine(LocationID, LocationViewID),
        Making,
        HashCode.Combine(Lighting, Mood, VideoMadeWith, WithAudio, ClipQuality));
}
