using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A shot's status as the card's pill and the status picker say it.</summary>
public static class KeyframeStatusNames
{
    /// <summary>The status in words, such as "In progress".</summary>
    public static string For(KeyframeStatus status) => status switch
    {
        KeyframeStatus.InProgress => "In progress",
        KeyframeStatus.Done => "Done",
        _ => "To do",
    };
}
