using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The captions shown over a shot.</summary>
public static class ShotCaptions
{
    /// <summary>The shot's captions, one to a line, trimmed, without blank lines.</summary>
    public static IReadOnlyList<string> Lines(Keyframe shot) =>
        (shot.Captions ?? "")
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
}
