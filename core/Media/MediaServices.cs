using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.VideoProducerContext.Core.Media;

/// <summary>Writes prompt files beside a storyboard's media.</summary>
public interface IPromptFileWriter
{
    /// <summary>Writes a prompt file for a storyboard; an existing file is kept unless overwrite is set.</summary>
    Task<PromptFileResult> Write(Guid storyboardID, string fileName, string content, bool overwrite,
        CancellationToken token = default);
}

/// <summary>What writing a prompt file did.</summary>
public sealed class PromptFileResult
{
    /// <summary>Where the file is, relative to the files root.</summary>
    public string RelativePath { get; set; } = "";

    /// <summary>Whether the file was written by this call.</summary>
    public bool WasWritten { get; set; }

    /// <summary>Whether a file was already there, so it was kept rather than written.</summary>
    public bool AlreadyExists { get; set; }
}

/// <summary>Takes the first frame of a video as an image file beside it.</summary>
public interface IFirstFrameImageWriter
{
    /// <summary>Whether frames can be taken in this application; <see cref="Write"/> fails where not.</summary>
    bool IsAvailable { get; }

    /// <summary>Writes the video's first frame and lists the image.</summary>
    Task<FileEntry> Write(string videoRelativePath, CancellationToken token = default);
}

/// <summary>Brings the media list in line with the files a record's bin folder holds.</summary>
public interface IMediaOverlayReconciler
{
    /// <summary>Raised with the owner's kind and ID when its media have been listed again.</summary>
    event Action<string, Guid>? Indexed;

    /// <summary>Lists the owner's bin folder into the media list, answering how many rows changed.</summary>
    Task<int> Reconcile(string ownerKind, Guid ownerID, string binFolder, CancellationToken token = default);
}
