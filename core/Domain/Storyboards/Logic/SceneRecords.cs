using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The storyboard's scenes by number: the numbers in use, whether by a record or only by the
/// keyframes that carry them, the record behind a number, and how a scene is named.
/// </summary>
public static class SceneRecords
{
    /// <summary>The record that carries the number, or null when there is none (or no storyboard).</summary>
    public static Scene? Find(Storyboard? storyboard, int sceneNumber) =>
        storyboard?.Scenes.FirstOrDefault(scene => scene.Number == sceneNumber);

    /// <summary>
    /// The scene as its heading names it: "Scene 3 · Pattern before plateau", or "Scene 3" while it
    /// has no title. The title is trimmed.
    /// </summary>
    public static string Heading(Scene scene) =>
        string.IsNullOrWhiteSpace(scene.Title)
            ? $"Scene {scene.Number}"
            : $"Scene {scene.Number} · {scene.Title.Trim()}";

    /// <summary>
    /// Every scene number in use, from the records and the keyframes alike, each once and in
    /// ascending order, so a scene whose cards exist before its record is still listed.
    /// </summary>
    public static IReadOnlyList<int> Numbers(Storyboard storyboard) =>
        storyboard.Scenes.Select(scene => scene.Number)
            .Concat(storyboard.Keyframes.Select(keyframe => keyframe.SceneNumber))
            .Distinct()
            .Order()
            .ToList();

    /// <summary>The number a new scene takes: one past the highest in use, or 1 when none is.</summary>
    public static int NextUnusedNumber(Storyboard storyboard)
    {
        var numbers = Numbers(storyboard);

        return numbers.Count == 0 ? 1 : numbers[^1] + 1;
    }
}
