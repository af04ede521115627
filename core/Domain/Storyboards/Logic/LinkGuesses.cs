using System.Text.RegularExpressions;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Guesses who and where a shot shows from its own words, so a drawn shot without links starts
/// from a likely row instead of a blank one.
/// </summary>
public static class LinkGuesses
{
    /// <summary>
    /// The character, outfit and location the shot's title, prompt and narration name: the
    /// character whose name comes first in them, the first of that character's outfits they name,
    /// and the location whose name comes first. Names are matched as whole words, in any case.
    /// </summary>
    public static LinkGuess Of(Storyboard storyboard, Keyframe card)
    {
        var text = string.Join("\n", new[] { card.Title, card.Prompt, card.Narration }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

        var sheet = FirstNamed(storyboard.CharacterSheets, sheet => sheet.Name, text);
        var outfit = sheet is null ? null : FirstNamed(sheet.Variants, variant => variant.Outfit, text);
        var location = FirstNamed(storyboard.Locations, location => location.Name, text);

        return new LinkGuess(sheet?._id, outfit?._id, location?._id);
    }

    /// <summary>The record whose name appears earliest in the text; null where none does.</summary>
    private static T? FirstNamed<T>(IEnumerable<T> records, Func<T, string> nameOf, string text) where T : class =>
        records
            .Select(record => (Record: record, At: PositionOf(nameOf(record), text)))
            .Where(found => found.At >= 0)
            .OrderBy(found => found.At)
            .Select(found => found.Record)
            .FirstOrDefault();

    /// <summary>Where the name first stands as a whole word in the text, or -1; a blank name is never found.</summary>
    private static int PositionOf(string name, string text)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return -1;
        }

        var match = Regex.Match(text, $@"(?<!\w){Regex.Escape(trimmed)}(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Index : -1;
    }
}
