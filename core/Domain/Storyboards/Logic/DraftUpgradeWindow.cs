namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// How long a draft clip can be made full from its own generation. Past that, making it full
/// renders the shot again at full quality.
/// </summary>
public static class DraftUpgradeWindow
{
    /// <summary>How long after it was made a draft can still be upgraded.</summary>
    public static TimeSpan Span { get; } = TimeSpan.FromDays(7);

    /// <summary>Whether the window has passed; a draft with no recorded time counts as past it.</summary>
    public static bool IsPast(DateTimeOffset? madeAt, DateTimeOffset now) =>
        madeAt is not { } made || now - made > Span;
}
