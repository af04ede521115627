/*
 * Orders strings so that each run of digits compares by its numeric value and every other
 * character compares one at a time without regard to case, walking the two strings with separate
 * indices because equal numbers can be written with different counts of digits.
 */
namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// Takes numbers as numbers, everything else as itself, and case never decides anything.
/// <see cref="StringComparer.OrdinalIgnoreCase"/> would set "media10.mp4" before "media2.mp4".
/// </summary>
public sealed class NaturalOrder : IComparer<string>
{
    public static NaturalOrder Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        // A null sorts before any string; two nulls already returned zero above.
        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        var left = 0;
        var right = 0;
        while (left < x.Length && right < y.Length)
        {
            if (char.IsDigit(x[left]) && char.IsDigit(y[right]))
            {
                var xEnd = DigitRunEnd(x, left);
                var yEnd = DigitRunEnd(y, right);
                var xDigits = x[left..xEnd].TrimStart('0');
                var yDigits = y[right..yEnd].TrimStart('0');

                // With the leading zeros gone, a longer run is a larger number: "media10.mp4"
                // against "media2.mp4" reaches the runs "10" and "2" and puts media2 first.
                if (xDigits.Length != yDigits.Length)
                {
                    return xDigits.Length.CompareTo(yDigits.Length);
                }

                var byValue = string.CompareOrdinal(xDigits, yDigits);
                if (byValue != 0)
                {
                    return byValue;
                }

                left = xEnd;
                right = yEnd;
                continue;
            }

            var byCharacter = char.ToUpperInvariant(x[left]).CompareTo(char.ToUpperInvariant(y[right]));
            if (byCharacter != 0)
            {
                return byCharacter;
            }

            left++;
            right++;
        }

        // Whatever is left unread decides, so a prefix sorts first; "a01" and "a1" both end with
        // nothing left over and compare equal.
        return (x.Length - left).CompareTo(y.Length - right);
    }

    private static int DigitRunEnd(string text, int start)
    {
        var end = start;
        while (end < text.Length && char.IsDigit(text[end]))
        {
            end++;
        }

        return end;
    }
}
