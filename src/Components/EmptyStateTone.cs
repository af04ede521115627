namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>How an empty state reads: calm, or critical where something failed.</summary>
public enum EmptyStateTone
{
    Neutral,
    Critical,
}
