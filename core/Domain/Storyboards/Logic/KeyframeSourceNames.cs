using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A shot's source as the source pickers say it.</summary>
public static class KeyframeSourceNames
{
    /// <summary>The source in words, such as "Screen recording".</summary>
    public static string For(KeyframeSource source) => source switch
    {
        KeyframeSource.ScreenRecording => "Screen recording",
        _ => "Recording",
    };
}
