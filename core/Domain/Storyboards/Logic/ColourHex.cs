namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Colours as the storyboard stores them: "#" and six lower-case hex digits.</summary>
public static class ColourHex
{
    /// <summary>
    /// The colour written as "#rrggbb", from six hex digits or the three-digit short form, "#"
    /// optional and any case; null for anything else, blank included.
    /// </summary>
    public static string? Normalise(string? text)
    {
        var digits = (text ?? "").Trim();
        if (digits.StartsWith('#'))
        {
            digits = digits[1..];
        }

        if (digits.Length is not (3 or 6) || !digits.All(Uri.IsHexDigit))
        {
            return null;
        }

        // The short form doubles each digit: "abc" is "aabbcc".
        if (digits.Length == 3)
        {
            digits = string.Concat(digits.Select(digit => new string(digit, 2)));
        }

        return "#" + digits.ToLowerInvariant();
    }
}
