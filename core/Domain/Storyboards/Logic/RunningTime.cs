using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The storyboard's running time: where each shot starts in the cut, how long the cut runs, and
/// the line that tells the writer how that compares with the length the video should come to.
/// </summary>
public static class RunningTime
{
    /// <summary>
    /// A time in the cut as a clock reads it: "0:00", "1:05", "1:02:03" past the hour; a half
    /// second shows as "0:02.5".
    /// </summary>
    public static string Format(double seconds)
    {
        // Shot lengths are kept to the half second, so two decimals are as fine as a time gets.
        var rounded = Math.Round(seconds, 2);
        var whole = (long)Math.Floor(rounded);
        var fraction = rounded - whole;
        var hours = whole / 3600;
        var minutes = whole / 60 % 60;
        var rest = whole % 60;
        var clock = hours > 0
            ? $"{hours}:{minutes:00}:{rest:00}"
            : $"{minutes}:{rest:00}";

        // "0.5" gives ".5": the fraction's digits without the leading zero.
        return fraction > 0
            ? clock + fraction.ToString(".##", CultureInfo.InvariantCulture)
            : clock;
    }

    /// <summary>
    /// Reads a length as <see cref="Format"/> writes it, or as plain seconds: "2:40", "1:02:03",
    /// "0:02.5", "160" or "160.5". Minutes and seconds after a colon run to 59; only the last part
    /// may have a fraction. False, with 0, where the text is none of these.
    /// </summary>
    public static bool TryParse(string text, out double seconds)
    {
        seconds = 0;
        var parts = text.Trim().Split(':');
        if (parts.Length > 3)
        {
            return false;
        }

        var total = 0.0;
        for (var index = 0; index < parts.Length; index++)
        {
            var part = parts[index].Trim();
            var isLast = index == parts.Length - 1;
            // Only digits and, in the last part, one decimal point: no signs, spaces or exponents.
            if (part.Length == 0 || part.Any(character => !char.IsAsciiDigit(character) && !(isLast && character == '.'))
                || !double.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                || index > 0 && value >= 60)
            {
                return false;
            }

            total = total * 60 + value;
        }

        seconds = total;
        return true;
    }

    /// <summary>
    /// When the shot starts in the cut: the seconds of every shot before it on the board.
    /// </summary>
    public static double StartOf(Storyboard storyboard, Keyframe keyframe) =>
        storyboard.Keyframes
            .Where(other => other.Sequence < keyframe.Sequence)
            .Sum(other => other.DurationSeconds);

    /// <summary>How long the whole cut runs: every shot's seconds added up.</summary>
    public static double Total(Storyboard storyboard) =>
        storyboard.Keyframes.Sum(keyframe => keyframe.DurationSeconds);

    /// <summary>
    /// The running-time line under the board: the total, against the planned length when there is
    /// one, with a hint when the cut runs over it or short of it. Null when there is nothing to say:
    /// no shot has any seconds and no length is planned.
    /// </summary>
    public static RunningTimeFoot? Foot(double totalSeconds, double? targetSeconds)
    {
        if (targetSeconds is not { } target)
        {
            return totalSeconds > 0 ? new RunningTimeFoot("Running time " + Format(totalSeconds), null) : null;
        }

        var text = $"Running time {Format(totalSeconds)} of {Format(target)} planned";
        var difference = Math.Round(totalSeconds - target, 2);

        return difference switch
        {
            > 0 => new RunningTimeFoot(text, $"{Format(difference)} over the planned length: shorten or cut a shot."),
            < 0 => new RunningTimeFoot(text, $"{Format(-difference)} left to fill."),
            _ => new RunningTimeFoot(text, null),
        };
    }
}

/// <summary>
/// The running-time line under the board and the script: the total in words, and a hint on how it
/// compares with the planned length, or null when there is none.
/// </summary>
/// <param name="Text">The total, such as "Running time 1:05 of 1:30 planned".</param>
/// <param name="Hint">What to do about the difference, or null when there is nothing to do.</param>
public sealed record RunningTimeFoot(string Text, string? Hint);
