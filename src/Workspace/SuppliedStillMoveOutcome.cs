namespace TELTATRO.VideoProducerContext.Blick.Workspace;

/// <summary>What <see cref="SuppliedStillMove.Run"/> answers, read as an outcome rather than a count of moved shots.</summary>
internal static class SuppliedStillMoveOutcome
{
    /// <summary>No shot was moved: its save did not hold, and the save status says why.</summary>
    public const int Failed = 0;
}
