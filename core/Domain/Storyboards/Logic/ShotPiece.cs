using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>One of the separate prompts a crowded shot is split into, with the shot it belongs to.</summary>
public sealed record ShotPiece(Keyframe Shot, SeparatePrompt Piece);

/// <summary>A prompt for one part of a shot, made on its own: a person, the room, or the props.</summary>
public sealed class SeparatePrompt
{
    /// <summary>What the piece shows, such as a person's name.</summary>
    public string Title { get; set; } = "";
}
