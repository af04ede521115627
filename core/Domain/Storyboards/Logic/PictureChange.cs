namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// How a record's texts differ from what they read when its picture was made: each changed field,
/// and who changed the text and when, where that is known.
/// </summary>
/// <param name="Fields">The changed fields, in the record's own order.</param>
public sealed record PictureChange(IReadOnlyList<PictureFieldChange> Fields)
{
    /// <summary>
    /// Who changed the text, or empty when that is not known. The stamps record only who stamped
    /// the picture, not who edited a text after it.
    /// </summary>
    public string ChangedBy { get; init; } = "";

    /// <summary>When the text was changed, or null when that is not known.</summary>
    public DateTimeOffset? ChangedAt { get; init; }
}

/// <summary>One field whose text changed after the picture was made.</summary>
/// <param name="Field">The field's key, such as "prompt".</param>
/// <param name="Label">The field's name as the editor shows it, such as "Backdrop prompt".</param>
/// <param name="Was">The text when the picture was made or last checked.</param>
/// <param name="Now">The text now.</param>
public sealed record PictureFieldChange(string Field, string Label, string Was, string Now);
