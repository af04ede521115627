namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// What the reader is told about a storyboard's size: how many keyframes it holds and how long it runs, in the
/// wording the pages share.
/// </summary>
/// <remarks>
/// Computed from the loaded keyframes rather than carried on the snapshot, so a value copied in state cannot
/// drift from the keyframes it describes. The wording is "N keyframes, M s".
/// </remarks>
/// <param name="KeyframeCount">Its number of keyframes.</param>
/// <param name="TotalSeconds">The sum of their durations, in seconds.</param>
public sealed record StoryboardSummary(int KeyframeCount, double TotalSeconds)
{
    public static StoryboardSummary Of(IEnumerable<Core.Domain.Storyboards.Model.Keyframe> keyframes)
    {
        // The keyframes are materialised once, so a lazy sequence is not enumerated separately for
        // the count and the sum.
        var list = keyframes.ToList();
        // No keyframes gives 0 and 0 s, which reads "0 keyframes, 0 s".
        return new StoryboardSummary(list.Count, list.Sum(keyframe => keyframe.DurationSeconds));
    }

    /// <summary>"6 keyframes, 32 s": the one phrase every storyboard surface uses, so the header, the card and
    /// its picker cannot disagree.</summary>
    public string Text => $"{KeyframeCount} {(KeyframeCount == 1 ? "keyframe" : "keyframes")}, "
                          + Seconds.Format(TotalSeconds);
}
