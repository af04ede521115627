using System.Text.RegularExpressions;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Takes the sound wording out of a video prompt, so the video tool makes no sound effects of its
/// own over the voice: a labelled part such as "SFX: thunder, rain." goes, and its sounds are kept
/// in a list.
/// </summary>
public static partial class VideoPromptSound
{
    /// <summary>The prompt without its sound parts, and the sounds they named in the order met.</summary>
    public static SoundSafePrompt Finish(string prompt)
    {
        var removed = new List<string>();

        // Taken out line by line: lines the removal left empty go; the rest, the blank lines
        // between blocks among them, keep their order.
        var lines = prompt.Split('\n')
            .Select(line => (Before: line, After: SoundPart().Replace(line, match =>
            {
                removed.AddRange(match.Groups["sounds"].Value
                    .Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                return "";
            })))
            .Where(line => line.After.Trim().Length > 0 || line.Before.Trim().Length == 0)
            .Select(line => MoreSpaces().Replace(line.After, " ").TrimEnd());

        // A block the removal emptied leaves one blank line between its neighbours, not two.
        var text = BlankLines().Replace(string.Join("\n", lines), "\n\n");

        return new SoundSafePrompt(text.Trim(), removed);
    }

    /// <summary>
    /// The sentences of a prompt that still speak of music, such as a song or a melody, in the order
    /// met, so the writer can check they do not ask for any.
    /// </summary>
    public static IReadOnlyList<string> MusicMentions(string prompt) =>
        SentenceBreak().Split(prompt)
            .Select(sentence => sentence.Trim())
            .Where(sentence => sentence.Length > 0 && MusicWord().IsMatch(sentence))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>A sound label, its sounds up to the end of the sentence or line, and the full stop after them.</summary>
    [GeneratedRegex(@"\b(?:sound effects?|sfx|sounds?|audio)\s*:\s*(?<sounds>[^.\n]*)\.?", RegexOptions.IgnoreCase)]
    private static partial Regex SoundPart();

    [GeneratedRegex(@"(?<=\S) {2,}")]
    private static partial Regex MoreSpaces();

    /// <summary>Two blank lines or more in a row.</summary>
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();

    /// <summary>A line break, or the space after a sentence's closing mark.</summary>
    [GeneratedRegex(@"\n|(?<=[.!?])\s+")]
    private static partial Regex SentenceBreak();

    /// <summary>A word that speaks of music.</summary>
    [GeneratedRegex(@"\b(?:music(?:al)?|songs?|soundtracks?|melod(?:y|ies)|tunes?|sing(?:s|ing)?|choir|orchestra(?:l)?|jingles?)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex MusicWord();
}

/// <summary>A video prompt with its sound wording taken out, and the sounds that were taken out.</summary>
public sealed record SoundSafePrompt(string Text, IReadOnlyList<string> Removed)
{
    /// <summary>The sentences left in the prompt that speak of music, for the writer to check; none unless composed for a shot.</summary>
    public IReadOnlyList<string> Flagged { get; init; } = [];
}
