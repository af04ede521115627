using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

/// <summary>Changes rows of the media list.</summary>
public interface IMediaItemCommands
{
    /// <summary>Marks whether the file is used in the video.</summary>
    Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default);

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
