using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptSentences;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The image a view's prompt is drawn from: its location's main image, and what the prompt calls it.</summary>
/// <param name="MediaItemID">The main image's media row.</param>
/// <param name="Label">What the prompt calls the image among the attached files.</param>
public sealed record LocationMainImage(Guid MediaItemID, string Label);

/// <summary>
/// Writes the prompts a location's pictures are made from: the backdrop, one image of the place
/// with nobody in it, and each view, the same place drawn again from the backdrop with one change.
/// People never come from these prompts; they come from each shot.
/// </summary>
public static class LocationPrompt
{
    /// <summary>What a view's prompt calls the location's main image.</summary>
    private const string MainImageLabel = "main image";

    /// <summary>
    /// The backdrop prompt a new location starts with: that it is a backdrop of the place, and that
    /// the place is empty. The lighting and mood are added at the end once the place has them.
    /// </summary>
    public static string Default(string name) =>
        $"A backdrop: {EndSentence((name ?? "").Trim())} Empty, nobody in it.";

    /// <summary>
    /// The backdrop prompt with its closing line, the place's lighting and mood, rewritten from the
    /// earlier look to the new one. A prompt that does not end with the earlier line, as when it
    /// had none or its end was edited by hand, gets the new line added at the end; a new look that
    /// is blank takes the line away. A blank prompt is started again from
    /// <see cref="Default"/> for <paramref name="name"/>.
    /// </summary>
    public static string WithClosingLine(string backdropPrompt, string name, string previousLighting,
        string previousMood, string lighting, string mood)
    {
        var previous = LookLine(previousLighting, previousMood);
        var next = LookLine(lighting, mood);
        var body = (backdropPrompt ?? "").TrimEnd();

        if (body.Length == 0)
        {
            body = Default(name);
        }
        else if (previous.Length > 0 && body.EndsWith(previous, StringComparison.Ordinal))
        {
            body = body[..^previous.Length].TrimEnd();
        }

        return next.Length == 0 ? body
            : body.Length == 0 ? next
            : body + "\n" + next;
    }

    /// <summary>
    /// The backdrop's prompt as it is copied or sent: the house style word for word, the backdrop
    /// prompt as written followed by the base prompt's lighting and mood where the place leaves its
    /// own blank (its own are the prompt's closing line), the place's tint and the storyboard's
    /// colour rule, the style reference to match where its file is attached, and the project's
    /// extra lines, each block apart.
    /// </summary>
    public static string ForBackdrop(Storyboard storyboard, Location location, ReferenceImageName? styleReferenceName,
        IReadOnlyList<string>? extraLines) =>
        Join(storyboard,
            [
                Lines(
                    location.BackdropPrompt.Trim(),
                    LookLine(
                        string.IsNullOrWhiteSpace(location.Lighting) ? storyboard.BasePrompt.Lighting : "",
                        string.IsNullOrWhiteSpace(location.Mood) ? storyboard.BasePrompt.Mood : "")),
                Lines(TintLine(location), ColourRules.LineFor(storyboard)),
                StyleReferenceLine(styleReferenceName),
            ],
            extraLines);

    /// <summary>
    /// A view's prompt as it is copied or sent: the house style word for word, the place in the
    /// attached main image drawn again with only the view's change and its own lighting and mood,
    /// the place's tint and the storyboard's colour rule, the style reference to match where its
    /// file is attached, and the project's extra lines, each block apart. Without a main image to
    /// attach, the prompt still points at it.
    /// </summary>
    public static string ForView(Storyboard storyboard, Location location, LocationView view,
        ReferenceImageName? mainImageName, ReferenceImageName? styleReferenceName,
        IReadOnlyList<string>? extraPromptLines)
    {
        var main = mainImageName is null
            ? "the attached " + MainImageLabel
            : $"the attached {mainImageName.Label} ({mainImageName.FileName})";

        return Join(storyboard,
            [
                Lines(
                    $"Draw the place in {main} again: the same backdrop from the same side, empty, nobody in it.",
                    string.IsNullOrWhiteSpace(view.Prompt)
                        ? ""
                        : "Change only this: " + EndSentence(view.Prompt.Trim()),
                    LookLine(view.Lighting, view.Mood)),
                Lines(TintLine(location), ColourRules.LineFor(storyboard)),
                StyleReferenceLine(styleReferenceName),
            ],
            extraPromptLines);
    }

    /// <summary>
    /// The location's main image, which each view's prompt is drawn from and sent with; null while
    /// the location has none.
    /// </summary>
    public static LocationMainImage? MainImageToAttach(Location location) =>
        location.ReferenceMediaItemID is { } id ? new LocationMainImage(id, MainImageLabel) : null;

    /// <summary>
    /// The colours the place is drawn in, as one sentence; empty unless both colours are set.
    /// </summary>
    internal static string TintLine(Location location)
    {
        var line = location.Tint?.LineColour.Trim() ?? "";
        var background = location.Tint?.BackgroundColour.Trim() ?? "";
        return line.Length == 0 || background.Length == 0
            ? ""
            : $"Draw the lines in {line} and the background in {background}.";
    }

    /// <summary>
    /// A lighting and mood as the line that ends a prompt, such as "Lighting: dusk. Mood: calm.";
    /// a blank one is left out, and both blank give an empty line.
    /// </summary>
    private static string LookLine(string? lighting, string? mood) =>
        string.Join(" ", new[]
            {
                string.IsNullOrWhiteSpace(lighting) ? "" : "Lighting: " + EndSentence(lighting.Trim()),
                string.IsNullOrWhiteSpace(mood) ? "" : "Mood: " + EndSentence(mood.Trim()),
            }
            .Where(part => part.Length > 0));

    /// <summary>The sentence asking for the attached style reference's drawing style; empty without one.</summary>
    private static string StyleReferenceLine(ReferenceImageName? styleReferenceName) =>
        styleReferenceName is null
            ? ""
            : $"Match the drawing style of the attached {styleReferenceName.Label} ({styleReferenceName.FileName}).";

    /// <summary>
    /// The house style first, then the blocks, then the project's extra lines, each block apart;
    /// empty blocks are left out.
    /// </summary>
    private static string Join(Storyboard storyboard, IEnumerable<string> blocks, IReadOnlyList<string>? extraLines) =>
        string.Join("\n\n", blocks
            .Prepend(storyboard.BasePrompt.Style.Trim())
            .Append(Lines([.. (extraLines ?? []).Select(line => line.Trim())]))
            .Where(block => block.Length > 0));

    /// <summary>The non-empty lines, one to a line.</summary>
    private static string Lines(params string[] lines) =>
        string.Join("\n", lines.Where(line => line.Length > 0));
}
