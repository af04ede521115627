using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>One of the separate prompts a crowded shot is split into, with the shot it belongs to.</summary>
public sealed record ShotPiece(Keyframe Shot, SeparatePrompt Piece);

/// <summary>A prompt for one part of a shot, made on its own: a person, the room, or the props.</summary>
public sealed class SeparatePrompt
{
    /// <summary>What the piece shows, such as a person's name.</summary>
    public string Title { get; set; } = "";

    /// <summary>The prompt to copy or send: the base prompt, the piece on its own, and the writer's words.</summary>
    public string Text { get; set; } = "";

    /// <summary>The images to attach with the prompt.</summary>
    public IReadOnlyList<PromptAttachment> Attachments { get; set; } = [];

    /// <summary>The person's character sheet, for a person's piece; null for the room and the props.</summary>
    public Guid? CharacterSheetID { get; set; }

    /// <summary>Whether the piece is the shot's props on their own.</summary>
    public bool IsPropsAlone { get; set; }
}
