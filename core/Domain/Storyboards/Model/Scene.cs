using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// One scene's record on the storyboard: what the scene is, told in words. The keyframes that
/// belong to it carry its <see cref="Number"/> as their <see cref="Keyframe.SceneNumber"/>.
/// </summary>
public sealed class Scene : PersistableEntityMinimal
{
    /// <summary>The scene's number, the one its keyframes carry; counted from 1 and held by one scene only.</summary>
    public int Number { get; set; }

    /// <summary>What the scene is called, such as "Pattern before plateau"; blank for none.</summary>
    public string Title { get; set; } = "";

    /// <summary>Which of the story's lines the scene serves; the main line unless one is chosen.</summary>
    public StoryLine StoryLine { get; set; }

    /// <summary>The sentence the scene tells.</summary>
    public string LineText { get; set; } = "";

    /// <summary>The one visual moment the scene is remembered by.</summary>
    public string Picture { get; set; } = "";

    /// <summary>Who is in the scene, written out.</summary>
    public string People { get; set; } = "";

    /// <summary>Where the scene takes place, written out.</summary>
    public string Place { get; set; } = "";

    /// <summary>The gesture or feeling the scene carries.</summary>
    public string Gesture { get; set; } = "";
}
