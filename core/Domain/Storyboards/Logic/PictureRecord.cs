using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// A record of the storyboard that has a picture made from its texts (a shot's start image, a
/// character's sheet, a prop's reference image and so on), seen through its picture stamp.
/// Built by <see cref="PictureStamps.Of(Storyboard)"/>; it reads and writes the record itself, so
/// a confirm changes the record it was built from.
/// </summary>
public sealed class PictureRecord
{
    private readonly Func<Guid?> _picture;
    private readonly Func<PictureStamp?> _readStamp;
    private readonly Action<PictureStamp> _writeStamp;

    internal PictureRecord(
        Guid id,
        PictureRecordKind kind,
        string label,
        Func<Guid?> picture,
        IReadOnlyList<PictureText> texts,
        Func<PictureStamp?> readStamp,
        Action<PictureStamp> writeStamp)
    {
        ID = id;
        Kind = kind;
        Label = label;
        Texts = texts;
        _picture = picture;
        _readStamp = readStamp;
        _writeStamp = writeStamp;
    }

    /// <summary>The record's own ID: the shot's, the character's, the outfit's and so on.</summary>
    public Guid ID { get; }

    /// <summary>What kind of record it is, which says where it is opened.</summary>
    public PictureRecordKind Kind { get; }

    /// <summary>The record's name as the storyboard shows it, such as "Anna, Hi-vis".</summary>
    public string Label { get; }

    /// <summary>The picture the record has now, or null while it has none.</summary>
    internal Guid? PictureID => _picture();

    /// <summary>The texts the picture is made from, read from the record as they are now.</summary>
    internal IReadOnlyList<PictureText> Texts { get; }

    /// <summary>The record's stamp, as stored on it.</summary>
    internal PictureStamp? Stamp
    {
        get => _readStamp();
        set => _writeStamp(value!);
    }
}

/// <summary>One text a picture is made from: its key, the name it is shown by, and its text now.</summary>
internal sealed record PictureText(string Field, string Label, Func<string> Now);

/// <summary>The kinds of record that have a picture made from their texts.</summary>
public enum PictureRecordKind
{
    /// <summary>A shot's start image.</summary>
    Start,

    /// <summary>A character's three-panel sheet.</summary>
    CharacterSheet,

    /// <summary>The sheet of one of a character's outfits.</summary>
    Outfit,

    /// <summary>A prop's reference image.</summary>
    Prop,

    /// <summary>The picture of one state of a prop.</summary>
    PropState,

    /// <summary>A location's reference image.</summary>
    Place,

    /// <summary>The picture of one view of a location.</summary>
    PlaceView,
}
