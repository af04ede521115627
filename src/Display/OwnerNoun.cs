namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// The noun the reader sees for the thing an open panel keeps apart from the rest.
/// </summary>
/// <remarks>
/// The host names the noun its people use, and when it names none the application keeps calling it what it
/// always has, "storyboard". Resolve through <see cref="Of"/> rather than reading the options, so the reader
/// never sees a blank noun nor a stray gap where the noun should have been.
/// </remarks>
public static class OwnerNoun
{
    public const string Default = "storyboard";

    /// <summary>
    /// A whitespace-only noun counts as none, and a set noun is trimmed, so " project " becomes
    /// "project".
    /// </summary>
    public static string Of(VideoProducerBlickOptions options) =>
        string.IsNullOrWhiteSpace(options.ProjectNoun) ? Default : options.ProjectNoun.Trim();
}
