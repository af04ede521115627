using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

/// <summary>Changes rows of the media list.</summary>
public interface IMediaItemCommands
{
    /// <summary>Saves a row and answers it as stored.</summary>
    Task<MediaItem> Save(MediaItem item, CancellationToken token = default);

    /// <summary>Takes a row off the media list.</summary>
    Task Delete(Guid id, CancellationToken token = default);

    /// <summary>Marks whether the file is used in the video.</summary>
    Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default);

    /// <summary>Sets the words shown under the file.</summary>
    Task SetCaption(Guid mediaID, string caption, CancellationToken token = default);

    /// <summary>Moves every row under one folder to another, answering how many moved.</summary>
    Task<int> Rebase(string oldFolder, string newFolder, CancellationToken token = default);

    /// <summary>Renames or moves the row's file, answering the row with its new path.</summary>
    Task<MediaItem> RenameFile(Guid mediaID, string newRelativePath, CancellationToken token = default);

    /// <summary>Points everything that names one row at another instead, answering how many references moved.</summary>
    Task<int> MoveReferences(Guid oldMediaID, Guid newMediaID, CancellationToken token = default);
}

/// <summary>Records takes on rows of the media list.</summary>
public interface IMediaTakeCommands
{
    /// <summary>Records the row as a take of a step.</summary>
    Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default);

    /// <summary>Keeps what was wrong with a take.</summary>
    Task SetTakeNote(Guid mediaID, string? whatWasWrong, CancellationToken token = default);
}

/// <summary>Records the style and tool a row's file was made with.</summary>
public interface IMediaStyleStampCommands
{
    /// <summary>Records the style the file was made in.</summary>
    Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default);

    /// <summary>Records the tool the file was made with; null clears it.</summary>
    Task SetMadeWith(Guid mediaID, string? madeWith, CancellationToken token = default);
}
