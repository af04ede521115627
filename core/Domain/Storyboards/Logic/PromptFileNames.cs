using System.Globalization;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The names prompt files are written under in a storyboard's prompts folder, one per prompt, so
/// writing a prompt again finds the file it wrote before.
/// </summary>
public static class PromptFileNames
{
    /// <summary>A scene's clip prompt, such as "scene-3-clip.txt".</summary>
    public static string ForClip(int sceneNumber) =>
        "scene-" + sceneNumber.ToString(CultureInfo.InvariantCulture) + "-clip.txt";

    /// <summary>
    /// A keyframe's video prompt, such as "keyframe-4.txt", named by its place on the board, so
    /// reordering the shots changes the name.
    /// </summary>
    public static string ForKeyframe(int sequence) =>
        "keyframe-" + sequence.ToString(CultureInfo.InvariantCulture) + ".txt";

    /// <summary>A keyframe's start image prompt, such as "keyframe-4-image.txt".</summary>
    public static string ForKeyframeImage(int sequence) =>
        "keyframe-" + sequence.ToString(CultureInfo.InvariantCulture) + "-image.txt";

    /// <summary>
    /// The prompt of a picture shots are drawn with, named as the take it asks for, such as
    /// "character-anna-sheet-take-1.txt" for the stem "character-anna-sheet-take-1".
    /// </summary>
    public static string ForReference(string stem) => stem + ".txt";
}
