namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// Durations as the reader sees them: at most two decimals, with the unit, because "5" on a clip card lost the
/// "s" and read as five of something.
/// </summary>
public static class Seconds
{
    /// <summary>
    /// The smallest value a planned duration may take: half a second, so a value rounded by the half step is
    /// never zero.
    /// </summary>
    public const double Minimum = 0.5;

    /// <summary>
    /// "6 s", or "12.75 s": at most two decimals, no trailing ones, and a space before the unit.
    /// </summary>
    public static string Format(double seconds) =>
        $"{Math.Round(seconds, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} s";

    /// <summary>
    /// The nearest half second, at least the shortest a keyframe may be.
    /// </summary>
    public static double RoundToHalf(double seconds) =>
        Math.Max(Math.Round(seconds * 2, MidpointRounding.AwayFromZero) / 2, Minimum);
}
