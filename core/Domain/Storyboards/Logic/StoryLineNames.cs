using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What each story line is called where a person reads or picks it.</summary>
public static class StoryLineNames
{
    /// <summary>The line's name, such as "Turn"; the default line reads "Main line".</summary>
    public static string For(StoryLine line) => line switch
    {
        StoryLine.Opening => "Opening",
        StoryLine.Problem => "Problem",
        StoryLine.Turn => "Turn",
        StoryLine.Payoff => "Payoff",
        StoryLine.Ending => "Ending",
        _ => "Main line",
    };
}
