namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// The one state a tab can show beside its label, so work going on behind a tab that is not open
/// can still be seen from the strip.
/// </summary>
public enum TabMark
{
    /// <summary>Nothing to tell; the tab shows its label alone.</summary>
    None,

    /// <summary>Work behind the tab is still running, such as a reply being written.</summary>
    Busy,

    /// <summary>The work finished and its result has not been looked at yet.</summary>
    Done,

    /// <summary>The work ended with an error.</summary>
    Failed,

    /// <summary>The work was stopped before it finished.</summary>
    Stopped,
}
