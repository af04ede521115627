using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A way of making a shot as the shot's details say it.</summary>
public static class KeyframeMakingNames
{
    /// <summary>The way of making in words, such as "Supplied file".</summary>
    public static string For(KeyframeMaking making) => making switch
    {
        KeyframeMaking.GeminiVideo => "Video made from the start image",
        KeyframeMaking.Supplied => "Supplied file",
        KeyframeMaking.FromPhotograph => "Made from a photograph",
        _ => "Generated",
    };
}
