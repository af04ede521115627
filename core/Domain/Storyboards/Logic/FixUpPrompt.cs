using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The one thing a fix-up prompt asks an image tool to change in a picture.</summary>
public enum FixUpKind
{
    /// <summary>Draw one person again as their character sheet shows them.</summary>
    Redraw,

    /// <summary>Give one person a different expression.</summary>
    Expression,

    /// <summary>Light the picture differently.</summary>
    Lighting,

    /// <summary>Any other single change, in the writer's own words.</summary>
    Other,
}

/// <summary>
/// The change a writer picked for a fix-up: its kind, the person it is made to where it names one,
/// and the words it is made with.
/// </summary>
public sealed record FixUpChange(FixUpKind Kind, KeyframeCharacter? Person, string Text);

/// <summary>
/// A prompt that changes a picture rather than drawing a new one: the words to paste, and the images
/// to attach with them, the picture being changed first.
/// </summary>
public sealed record FixUpPrompt(string Text, IReadOnlyList<PromptAttachment> Attachments);
