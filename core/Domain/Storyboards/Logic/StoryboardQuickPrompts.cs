namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The questions the chat offers on each of the storyboard's own work tabs, about the work that
/// tab holds, so a common check is asked for in one step.
/// </summary>
public static class StoryboardQuickPrompts
{
    /// <summary>The tab's own quick prompts, in the order the chat offers them.</summary>
    public static IReadOnlyList<string> For(StoryboardWorkTab workTab) => workTab switch
    {
        StoryboardWorkTab.Storyboard =>
        [
            "Which shots still need a start image or a file?",
            "Does each shot follow on from the one before it?",
        ],
        StoryboardWorkTab.Story =>
        [
            "Which of the five lines has no scene yet?",
        ],
        StoryboardWorkTab.Script =>
        [
            "Can each shot's narration be spoken in its seconds?",
        ],
        StoryboardWorkTab.Characters =>
        [
            "Which characters have no sheet picture yet?",
        ],
        StoryboardWorkTab.Props =>
        [
            "Which props are in shots but have no picture yet?",
        ],
        StoryboardWorkTab.Locations =>
        [
            "Which locations and views are in shots but have no picture yet?",
        ],
        StoryboardWorkTab.BasePrompt =>
        [
            "Do the style, lighting and mood of the base prompt fit the story?",
        ],
        _ => [],
    };
}
