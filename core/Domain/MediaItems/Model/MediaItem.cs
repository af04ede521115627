using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>
/// A file of the project as the media list knows it: where it is, what kind it is, and what the
/// storyboard has recorded about it.
/// </summary>
public sealed class MediaItem : PersistableEntityMinimal
{
    /// <summary>The file's '/'-separated path relative to the files root.</summary>
    public string RelativePath { get; set; } = "";

    /// <summary>What kind of file it is, by its extension.</summary>
    public FileKind Kind { get; set; }

    /// <summary>Whether the file has gone from disk since it was listed.</summary>
    public bool IsMissing { get; set; }

    /// <summary>Whether the producer marked the file as used in the video.</summary>
    public bool IsUsed { get; set; }

    /// <summary>A short text about the file, shown on its tile.</summary>
    public string? Caption { get; set; }

    /// <summary>The take this file is of, where it was made for a step.</summary>
    public MediaTake? Take { get; set; }

    /// <summary>The style the file was made in, where it has been recorded.</summary>
    public StyleStamp? StyleStamp { get; set; }
}

/// <summary>
/// A file recorded as one attempt at a step: which thing it was made for, its number among that
/// thing's takes, what was wrong with it, and when it was made.
/// </summary>
public sealed record MediaTake(TakeTarget Target, int Number, string? Note, DateTimeOffset? MadeAt)
{
    /// <summary>Whether the take is a draft clip that can still be made full.</summary>
    public bool IsDraft { get; init; }

    /// <summary>The generation service's task the take came from, which a full-quality render builds on.</summary>
    public string? GenerationTaskID { get; init; }

    /// <summary>What a review of the take found, where it has been reviewed.</summary>
    public TakeReview? Review { get; init; }
}

/// <summary>
/// The style a file was made in: the base prompt's style and style reference at the time, and the
/// tool it was made with.
/// </summary>
public sealed record StyleStamp(string Style, Guid? StyleReferenceMediaItemID, string? MadeWith);
