using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Composes the prompts a prop's pictures are made from: one prompt, one image of the object
/// alone. The main image is built from the prop's Look, Size and colour rule unless the prop's own
/// prompt is written; a state's image attaches the main image and asks only for what changes.
/// </summary>
public static class PropPromptComposer
{
    /// <summary>How every picture of a prop is framed, so the shots can use it as a reference.</summary>
    private const string Framing =
        "The object alone on a plain light gray background, seen from three-quarters and straight on, side by side, with no people, hands or text.";

    /// <summary>
    /// The prompt for the prop's main image: the base prompt's style word for word, then the prop's
    /// own prompt as written or, while that is blank, the Look, the Size, the colour rule and the
    /// framing; then the style reference to attach, where there is one, and the project's extra
    /// lines, each block apart.
    /// </summary>
    public static string ComposeMain(Storyboard storyboard, Prop prop, ReferenceImageName? styleReferenceName,
        IReadOnlyList<string>? extraPromptLines)
    {
        var body = string.IsNullOrWhiteSpace(prop.PropPrompt)
            ? Lines(LookLine(prop), SizeLine(prop), ColourRules.LineFor(storyboard, prop), Framing)
            : prop.PropPrompt.Trim();

        return Blocks(storyboard, body, StyleLine(styleReferenceName), extraPromptLines);
    }

    /// <summary>
    /// The prompt for one state's image: the base prompt's style, then the attached main image to
    /// change, or the prop's Look and Size while there is no main image, with what changes in the
    /// state and the rest kept as it is; then the colour rule, the framing, the style reference to
    /// attach, and the project's extra lines.
    /// </summary>
    public static string ComposeState(Storyboard storyboard, Prop prop, PropState state, ReferenceImageName? mainImageName,
        ReferenceImageName? styleReferenceName, IReadOnlyList<string>? extraPromptLines)
    {
        var stateName = string.IsNullOrWhiteSpace(state.Name) ? "" : $" \"{state.Name.Trim()}\"";
        var change = string.IsNullOrWhiteSpace(state.Prompt)
            ? $"Show the same object in its state{stateName}."
            : $"Show the same object in its state{stateName}, changed only like this: {Sentence(state.Prompt)}";

        var body = Lines(
            mainImageName is { } main
                ? $"The attached image of {main.Label} ({main.FileName}) shows the object in its main look."
                : Lines(LookLine(prop), SizeLine(prop)),
            change,
            "Keep everything else about it exactly as it is.",
            ColourRules.LineFor(storyboard, prop),
            Framing);

        return Blocks(storyboard, body, StyleLine(styleReferenceName), extraPromptLines);
    }

    /// <summary>The base prompt's style, the body, the style line and the extra lines, each block apart; empty blocks are left out.</summary>
    private static string Blocks(Storyboard storyboard, string body, string styleLine, IReadOnlyList<string>? extraPromptLines)
    {
        var blocks = new[]
            {
                storyboard.BasePrompt.Style.Trim(),
                body,
                styleLine,
                Lines([.. (extraPromptLines ?? []).Select(line => line.Trim())]),
            }
            .Where(block => block.Length > 0);

        return string.Join("\n\n", blocks);
    }

    /// <summary>The line naming the style reference to attach, or empty where none is attached.</summary>
    private static string StyleLine(ReferenceImageName? styleReferenceName) =>
        styleReferenceName is { } style
            ? $"Match the drawing style of the attached {style.Label} ({style.FileName})."
            : "";

    /// <summary>The prop's Look as a line, or empty while it is not written.</summary>
    private static string LookLine(Prop prop) =>
        string.IsNullOrWhiteSpace(prop.Look) ? "" : "The object: " + Sentence(prop.Look);

    /// <summary>The prop's size as a line, or empty while it is not written.</summary>
    private static string SizeLine(Prop prop) =>
        string.IsNullOrWhiteSpace(prop.Size) ? "" : "Size: " + Sentence(prop.Size);

    /// <summary>The lines that are not blank, one to a line.</summary>
    private static string Lines(params string[] lines) =>
        string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)));

    /// <summary>The writer's words, trimmed, as a sentence: a full stop added where they end without one; empty stays empty.</summary>
    private static string Sentence(string words)
    {
        var trimmed = words.Trim();
        return trimmed.Length == 0 || trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?')
            ? trimmed
            : trimmed + ".";
    }
}
