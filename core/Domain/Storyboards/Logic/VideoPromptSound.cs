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

        var text = SoundPart().Replace(prompt, match =>
        {
            removed.AddRange(match.Groups["sounds"].Value
                .Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            return "";
        });

        // Lines the removal left empty go; the rest keep their order.
        var lines = text.Split('\n')
            .Select(line => MoreSpaces().Replace(line, " ").TrimEnd())
            .Where(line => line.Trim().Length > 0);

        return new SoundSafePrompt(string.Join("\n", lines).Trim(), removed);
    }

    /// <summary>A sound label, its sounds up to the end of the sentence or line, and the full stop after them.</summary>
    [GeneratedRegex(@"\b(?:sound effects?|sfx|sounds?|audio)\s*:\s*(?<sounds>[^.\n]*)\.?", RegexOptions.IgnoreCase)]
    private static partial Regex SoundPart();

    [GeneratedRegex(@"(?<=\S) {2,}")]
    private static partial Regex MoreSpaces();
}

/// <summary>A video prompt with its sound wording taken out, and the sounds that were taken out.</summary>
public sealed record SoundSafePrompt(string Text, IReadOnlyList<string> Removed);
