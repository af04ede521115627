namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a video's first frame is kept: beside the video, named after it.</summary>
public static class FirstFrameFile
{
    /// <summary>The frame's path for a video's path: "a/clip.mp4" gives "a/clip-first-frame.png".</summary>
    public static string PathFor(string relativePath)
    {
        var folderEnd = relativePath.LastIndexOf('/') + 1;
        var stem = Path.GetFileNameWithoutExtension(relativePath[folderEnd..]);

        return relativePath[..folderEnd] + stem + "-first-frame.png";
    }
}
