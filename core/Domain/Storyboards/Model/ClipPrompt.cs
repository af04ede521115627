using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// One scene's clip prompt: how the scene's clip moves, is filmed and ends, and how long it runs,
/// written once for all the scene's keyframes.
/// </summary>
public sealed class ClipPrompt : PersistableEntityMinimal
{
    /// <summary>The scene the prompt is for, the <see cref="Keyframe.SceneNumber"/> of its keyframes.</summary>
    public int SceneNumber { get; set; }

    /// <summary>What moves in the clip, and how.</summary>
    public string Motion { get; set; } = "";

    /// <summary>How the camera moves, such as "Slow push in".</summary>
    public string CameraMovement { get; set; } = "";

    /// <summary>How the clip leads into the next, such as a hard cut or a slow fade.</summary>
    public string Transition { get; set; } = "";

    /// <summary>How long the clip runs; null follows the scene's keyframes.</summary>
    public double? DurationSeconds { get; set; }

    /// <summary>Anything else the clip needs, in the writer's words.</summary>
    public string Notes { get; set; } = "";
}
