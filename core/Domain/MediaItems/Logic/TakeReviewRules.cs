using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>
/// How a take's review reads once the producer has had their say: findings marked Not a problem
/// no longer count against the take, and the verdict follows what still counts.
/// </summary>
public static class TakeReviewRules
{
    /// <summary>The findings that still count: every one not marked Not a problem, in the review's order.</summary>
    public static IReadOnlyList<ReviewFinding> Counting(TakeReview review) =>
        review.Findings.Where(finding => finding.DismissedAt is null).ToList();

    /// <summary>
    /// The verdict as the review stands now: Fix first while any finding still counts, and Pass
    /// once every finding has been marked Not a problem, or where there were none.
    /// </summary>
    public static ReviewVerdict VerdictNow(TakeReview review) =>
        Counting(review).Count > 0 ? ReviewVerdict.FixFirst : ReviewVerdict.Pass;

    /// <summary>
    /// The review with the finding at <paramref name="index"/> in its findings marked Not a
    /// problem at <paramref name="at"/>. The review passed in is left as it was.
    /// </summary>
    public static TakeReview Dismiss(TakeReview review, int index, DateTimeOffset at) =>
        WithFinding(review, index, review.Findings[index] with { DismissedAt = at });

    /// <summary>
    /// The review with Not a problem undone on the finding at <paramref name="index"/>, so it
    /// counts again. The review passed in is left as it was.
    /// </summary>
    public static TakeReview Restore(TakeReview review, int index) =>
        WithFinding(review, index, review.Findings[index] with { DismissedAt = null });

    /// <summary>The review with one finding replaced, the rest in their places.</summary>
    private static TakeReview WithFinding(TakeReview review, int index, ReviewFinding changed)
    {
        var findings = review.Findings.ToList();
        findings[index] = changed;
        return review with { Findings = findings };
    }
}
