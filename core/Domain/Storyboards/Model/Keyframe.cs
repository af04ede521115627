using System.Globalization;
using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>One shot of a storyboard: its place in the order, its length, its pictures and its clip.</summary>
public sealed class Keyframe : PersistableEntityMinimal
{
    /// <summary>The storyboard the shot belongs to, so a new one is saved into it.</summary>
    public Guid StoryboardID { get; set; }

    /// <summary>Its place on the board, counted from 1.</summary>
    public int Sequence { get; set; }

    /// <summary>The number of the scene the shot belongs to, the <see cref="Scene.Number"/> of its record.</summary>
    public int SceneNumber { get; set; }

    /// <summary>How long the shot runs in the cut.</summary>
    public double DurationSeconds { get; set; }

    /// <summary>What the shot shows, in the writer's words: the heart of its prompts.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The start image, the picture the shot's clip is made from.</summary>
    public Guid? ImageMediaItemID { get; set; }

    /// <summary>What the texts read when the start image was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }

    /// <summary>The things the shot holds, each in its main look or in one of its states.</summary>
    public List<KeyframeProp> Props { get; set; } = [];

    /// <summary>The place the shot is set in, where one is chosen.</summary>
    public Guid? LocationID { get; set; }

    /// <summary>The view of the shot's place it uses; null uses the place's main image.</summary>
    public Guid? LocationViewID { get; set; }

    /// <summary>The shot's own end image; without one the next shot's start image is used.</summary>
    public Guid? EndImageMediaItemID { get; set; }

    /// <summary>The shot's file: its clip, or a file supplied for it.</summary>
    public Guid? AssetMediaItemID { get; set; }

    /// <summary>The first frame of the clip, shown on the shot's card.</summary>
    public Guid? CardImageMediaItemID { get; set; }

    /// <summary>How the shot is made, where it is set; otherwise it is generated.</summary>
    public KeyframeMaking? Making { get; set; }

    /// <summary>Whether the clip is made as a cheap draft or at full quality.</summary>
    public ClipQuality ClipQuality { get; set; }

    /// <summary>The video tool this shot is made with; blank uses the base prompt's.</summary>
    public string VideoMadeWith { get; set; } = "";

    /// <summary>Whether the clip is made with sound.</summary>
    public bool WithAudio { get; set; }

    /// <summary>What the shot is called, beside its number; blank for none.</summary>
    public string Title { get; set; } = "";

    /// <summary>What the voice says over the shot: the shot's part of the script.</summary>
    public string? Narration { get; set; } = "";

    /// <summary>The cue the shot starts on, such as a word of the narration or a beat of the music.</summary>
    public string? CueIn { get; set; } = "";

    /// <summary>The cue the shot ends on.</summary>
    public string? CueOut { get; set; } = "";

    /// <summary>Why the shot is in the story, in the writer's words.</summary>
    public string? Why { get; set; } = "";

    /// <summary>The story line the shot serves on its own; null keeps its scene's line.</summary>
    public StoryLine? StoryLine { get; set; }

    /// <summary>The text laid over the shot's picture.</summary>
    public string? Overlay { get; set; } = "";

    /// <summary>The captions shown over the shot, one to a line.</summary>
    public string? Captions { get; set; }

    /// <summary>The shot's own short mark shown beside its number, such as "3a"; blank for none.</summary>
    public string Label { get; set; } = "";

    /// <summary>How far the shot's work has come, as the writer marks it.</summary>
    public KeyframeStatus Status { get; set; }

    /// <summary>The writer's own notes on the shot, kept out of every prompt.</summary>
    public string Notes { get; set; } = "";

    /// <summary>How large the subject sits in frame, such as "Close-up"; blank uses the base prompt's.</summary>
    public string ShotType { get; set; } = "";

    /// <summary>Where the camera looks from, such as "Low angle"; blank uses the base prompt's.</summary>
    public string Angle { get; set; } = "";

    /// <summary>What moves in the shot's clip, in the writer's words: the heart of its clip prompt.</summary>
    public string Motion { get; set; } = "";

    /// <summary>How the camera moves during the clip; blank uses the base prompt's.</summary>
    public string CameraMovement { get; set; } = "";

    /// <summary>How the shot passes into the next one, such as "Cut" or "Dissolve".</summary>
    public string Transition { get; set; } = "";

    /// <summary>Where the shot's footage comes from when it is filmed rather than generated; null when it is not.</summary>
    public KeyframeSource? Source { get; set; }

    /// <summary>What to film for the source: a route to record, or a file name.</summary>
    public string SourceReference { get; set; } = "";

    /// <summary>Who is on screen, each drawn from a character sheet and perhaps one of its outfits.</summary>
    public List<KeyframeCharacter> Characters { get; set; } = [];

    /// <summary>Whether the writer has said the shot shows no one, so an empty cast is meant.</summary>
    public bool NoOneOnScreen { get; set; }

    /// <summary>The shot's own lighting; blank follows its view, its location or the base prompt.</summary>
    public string Lighting { get; set; } = "";

    /// <summary>The shot's own mood; blank follows its view, its location or the base prompt.</summary>
    public string Mood { get; set; } = "";

    /// <summary>The shot whose start image this shot's start image is made from, where one is.</summary>
    public Guid? MadeFromKeyframeID { get; set; }

    /// <summary>
    /// The image this shot's start image is made from: an image file, or for a shot source the
    /// source shot's image as it was when the source was chosen.
    /// </summary>
    public Guid? MadeFromMediaItemID { get; set; }

    /// <summary>The one-line change that turns the source image into this shot's start image.</summary>
    public string ChangeFromSource { get; set; } = "";

    /// <summary>The store's count of saves of this keyframe.</summary>
    public int Version { get; set; }

    /// <summary>A copy to edit, so the storyboard's own keyframe changes only when the copy is saved.</summary>
    public Keyframe Copy() => (Keyframe)MemberwiseClone();

    /// <summary>What the shot is called in messages: its number on the board.</summary>
    public string ShotName() => Sequence.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Whether a clip is a draft or full quality.</summary>
public enum ClipQuality
{
    Draft,
    Full,
}

/// <summary>How a shot's picture and clip come about.</summary>
public enum KeyframeMaking
{
    /// <summary>Generated from a prompt.</summary>
    Generated,

    /// <summary>The video is made from the shot's image, so an image may stand in its video slot.</summary>
    GeminiVideo,

    /// <summary>Filmed or recorded, as the shot's source says, and its file supplied rather than made.</summary>
    Supplied,

    /// <summary>
    /// Its start image is a photograph rather than a generated picture, so other shots can start
    /// from a frame of it.
    /// </summary>
    FromPhotograph,
}
