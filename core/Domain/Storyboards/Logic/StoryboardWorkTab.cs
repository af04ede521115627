namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The storyboard's own work tabs, in the order they are shown.</summary>
public enum StoryboardWorkTab
{
    Storyboard,
    Story,
    Script,
    Characters,
    Props,
    Locations,
    BasePrompt,
}
