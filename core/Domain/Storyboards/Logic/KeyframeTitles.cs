using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// A shot's title, settled from what is written about it: a shot nobody has named takes its name
/// from the start of its narration, or else of its prompt, so the board never reads only numbers.
/// </summary>
public static class KeyframeTitles
{
    /// <summary>How many words a settled title keeps at most.</summary>
    public const int MaxWords = 6;

    /// <summary>
    /// Gives a shot with a blank title one taken from the first sentence of its narration (or of
    /// its prompt when it has no narration), at most <see cref="MaxWords"/> words. A shot that has a
    /// title, or no text to take one from, is left as it is.
    /// </summary>
    /// <param name="draft">The shot as typed; its title is set in place.</param>
    /// <returns>Whether a title was settled, so there is something to save.</returns>
    public static bool SettleTitle(Keyframe draft)
    {
        if (!string.IsNullOrWhiteSpace(draft.Title))
        {
            return false;
        }

        var source = !string.IsNullOrWhiteSpace(draft.Narration) ? draft.Narration : draft.Prompt;
        var title = TitleFrom(source ?? "");

        if (title.Length == 0)
        {
            return false;
        }

        draft.Title = title;

        return true;
    }

    /// <summary>The first sentence or line of the text, cut to its first words, without closing punctuation.</summary>
    private static string TitleFrom(string text)
    {
        var trimmed = text.Trim();
        var end = trimmed.IndexOfAny(['.', '!', '?', '\n', '\r']);
        var sentence = end < 0 ? trimmed : trimmed[..end];
        var words = sentence.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(MaxWords);

        return string.Join(" ", words).TrimEnd(',', ';', ':', '-', '…').Trim();
    }
}
