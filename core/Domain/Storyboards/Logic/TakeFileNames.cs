using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// How the files made for a storyboard are named: each take of a target gets its own numbered name
/// in the storyboard's generated folder, such as "generated/shot-4-clip-take-2.mp4".
/// </summary>
public static class TakeFileNames
{
    /// <summary>Where the storyboard's own generations are saved, inside its bin folder.</summary>
    internal const string GeneratedFolder = "generated";

    /// <summary>
    /// The path relative to the files root of a name relative to the storyboard's bin folder. A
    /// storyboard without a bin folder keeps its names at the root.
    /// </summary>
    public static string StorePath(Storyboard storyboard, string name)
    {
        var folder = storyboard.BinFolder.Trim().TrimEnd('/');
        var trimmed = name.TrimStart('/');

        return folder.Length == 0 ? trimmed : folder + "/" + trimmed;
    }

    /// <summary>The kind of file a slot takes: a start image takes an image, every clip slot a video.</summary>
    public static FileKind KindOf(TakeTargetKind kind) =>
        kind is TakeTargetKind.KeyframeImage ? FileKind.Image : FileKind.Video;

    /// <summary>The extension, with its dot, a slot's file gets when it brings none of its own.</summary>
    public static string DefaultExtension(TakeTargetKind kind) =>
        KindOf(kind) is FileKind.Image ? ".png" : ".mp4";

    /// <summary>The name, relative to the bin folder, of a target's take with the given number.</summary>
    internal static string NameOf(Keyframe keyframe, TakeTargetKind kind, int number)
    {
        var slot = kind switch
        {
            TakeTargetKind.KeyframeImage => "start",
            TakeTargetKind.KeyframeVideo => "video",
            _ => "clip",
        };

        return $"{GeneratedFolder}/shot-{keyframe.ShotName()}-{slot}-take-{number}{DefaultExtension(kind)}";
    }
}
