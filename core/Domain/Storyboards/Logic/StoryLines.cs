using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The story's five lines in the order they are told, and which scenes serve each, so the Story
/// tab can show the whole story, holes included.
/// </summary>
public static class StoryLines
{
    /// <summary>The five lines, first to last. <see cref="StoryLine.Main"/>, the default, is none of them.</summary>
    public static IReadOnlyList<StoryLine> InOrder { get; } =
    [
        StoryLine.Opening,
        StoryLine.Problem,
        StoryLine.Turn,
        StoryLine.Payoff,
        StoryLine.Ending,
    ];

    /// <summary>
    /// One group for each of the five lines, in story order, each with the scene records that
    /// serve it in number order; a line no scene serves yet has an empty group.
    /// </summary>
    public static IReadOnlyList<StoryLineGroup> Of(Storyboard storyboard) =>
        InOrder
            .Select(line => new StoryLineGroup(
                line,
                storyboard.Scenes
                    .Where(scene => scene.StoryLine == line)
                    .OrderBy(scene => scene.Number)
                    .ToList()))
            .ToList();
}

/// <summary>One of the story's lines with the scenes that serve it, as the Story tab lists them.</summary>
/// <param name="Line">The line.</param>
/// <param name="Scenes">The scene records on the line, in number order; empty while none is.</param>
public sealed record StoryLineGroup(StoryLine Line, IReadOnlyList<Scene> Scenes);
