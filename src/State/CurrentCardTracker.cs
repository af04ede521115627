namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// The card each section's editor has open on the storyboard.
/// <see cref="Resolve"/> holds the shared rule for which card stays open.
/// </summary>
public sealed class CurrentCardTracker
{
    /// <summary>The cast section's card.</summary>
    public Guid? CurrentCharacterID { get; set; }

    /// <summary>The world section's card.</summary>
    public Guid? CurrentLocationID { get; set; }

    /// <summary>The open location's own card.</summary>
    public Guid? CurrentLocationViewID { get; set; }

    /// <summary>The props section's card.</summary>
    public Guid? CurrentPropID { get; set; }

    /// <summary>The open prop's own card.</summary>
    public Guid? CurrentPropStateID { get; set; }

    /// <summary>
    /// The card that is to be current among a section's own cards.
    /// Kept while it is one of them; otherwise the first card, or none when there are none.
    /// </summary>
    public static Guid? Resolve(Guid? current, IEnumerable<Guid> ids)
    {
        // Materialized once, so the sequence is read a single time for both the membership test
        // and the fallback.
        List<Guid> cards = ids.ToList();

        // A card that is still among the section's own stays open even when it is not first. The
        // order of ids only decides the fallback.
        if (current is { } open && cards.Contains(open))
        {
            return open;
        }

        return cards.Count > 0 ? cards[0] : null;
    }

    /// <summary>
    /// Forgets the open cards, so the next storyboard opens on its own first cards.
    /// </summary>
    public void Clear()
    {
        // All five are reset together, including the location view and prop state, so no card from
        // the previous storyboard stays open.
        CurrentCharacterID = null;
        CurrentLocationID = null;
        CurrentLocationViewID = null;
        CurrentPropID = null;
        CurrentPropStateID = null;
    }
}
