namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>
/// A review of one take: what was found wrong with it, each at its time in the clip, and the
/// measurements taken of it. The producer can mark a finding Not a problem, and undo that.
/// </summary>
public sealed record TakeReview
{
    /// <summary>When the take was reviewed; a new review of the same take has a new time.</summary>
    public DateTimeOffset ReviewedAt { get; init; }

    /// <summary>What the review found, in the order the review gave them.</summary>
    public IReadOnlyList<ReviewFinding> Findings { get; init; } = [];

    /// <summary>The measurements taken of the take, each against its limit.</summary>
    public IReadOnlyList<ReviewMeasureLine> Measures { get; init; } = [];
}

/// <summary>One thing a review found wrong with a take.</summary>
public sealed record ReviewFinding
{
    /// <summary>What is wrong, in the review's words.</summary>
    public string Text { get; init; } = "";

    /// <summary>How much it matters.</summary>
    public FindingSeverity Severity { get; init; }

    /// <summary>Where in the clip it is, in seconds from the start; null where it has no one place.</summary>
    public double? AtSeconds { get; init; }

    /// <summary>When the producer marked it Not a problem; null while it still counts.</summary>
    public DateTimeOffset? DismissedAt { get; init; }
}

/// <summary>How much a review finding matters.</summary>
public enum FindingSeverity
{
    /// <summary>It needs fixing before the take is used.</summary>
    Major,

    /// <summary>A smaller flaw.</summary>
    Minor,
}

/// <summary>One measurement a review took of a take, against its limit.</summary>
public sealed record ReviewMeasureLine
{
    /// <summary>What was measured, such as Noise.</summary>
    public string Name { get; init; } = "";

    /// <summary>The measured value; null where it was not measured.</summary>
    public double? Value { get; init; }

    /// <summary>The limit the value is held to.</summary>
    public double? Threshold { get; init; }

    /// <summary>Whether the value is within its limit; null where that could not be told.</summary>
    public bool? Within { get; init; }

    /// <summary>Why it could not be measured; null where it was.</summary>
    public string? NotMeasuredReason { get; init; }
}

/// <summary>What a review says of a take as a whole.</summary>
public enum ReviewVerdict
{
    /// <summary>Nothing found still counts: the take can be used.</summary>
    Pass,

    /// <summary>Something found still counts and should be fixed first.</summary>
    FixFirst,
}
