namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// What a record's texts read when its picture was made or last checked, kept on the record so a
/// later edit of those texts shows the picture may no longer match them.
/// </summary>
public sealed class PictureStamp
{
    /// <summary>The picture the texts were stamped for; a different picture makes the stamp void.</summary>
    public Guid MediaItemID { get; set; }

    /// <summary>The texts as they read then, one for each field the picture is made from.</summary>
    public List<PictureStampText> Texts { get; set; } = [];

    /// <summary>Who or what stamped the texts, such as the screen.</summary>
    public string StampedBy { get; set; } = "";

    /// <summary>When the texts were stamped.</summary>
    public DateTimeOffset StampedAt { get; set; }
}

/// <summary>One field's text as it read when the picture was stamped.</summary>
public sealed class PictureStampText
{
    /// <summary>The field's key, such as "prompt".</summary>
    public string Field { get; set; } = "";

    /// <summary>The field's text then.</summary>
    public string Text { get; set; } = "";
}
