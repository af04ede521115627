using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The first-frame writer for an application that did not supply one: unavailable, so no component
/// creates an image record.
/// </summary>
public sealed class UnconfiguredFirstFrameImageWriter : IFirstFrameImageWriter
{
    /// <summary>The message an attempt to write a frame throws where none can be written.</summary>
    public const string NotAvailableMessage = "This app cannot take a frame from a video.";

    /// <summary>
    /// Callers check this before Write, because Write never succeeds here.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself rather than returned
    /// as a faulted task.
    /// </summary>
    public Task<FileEntry> Write(string videoRelativePath, CancellationToken token = default) =>
        throw new InvalidOperationException(NotAvailableMessage);
}
