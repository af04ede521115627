namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// The take names already promised to results on their way, shared by every session, so two sends
/// planned before either result is saved never get the same name.
/// </summary>
public sealed class PromisedTakes
{
    private readonly HashSet<string> _promised = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>
    /// Lets <paramref name="choose"/> pick a name, telling it which store paths are already
    /// promised, and promises the store path of what it picked. One choice runs at a time. A null
    /// choice promises nothing and is returned as it is.
    /// </summary>
    public T? Promise<T>(Func<Func<string, bool>, T?> choose, Func<T, string> storePathOf)
        where T : class
    {
        lock (_gate)
        {
            var chosen = choose(_promised.Contains);

            if (chosen is not null)
            {
                _promised.Add(storePathOf(chosen));
            }

            return chosen;
        }
    }

    /// <summary>
    /// How many names a capped draft run needs beyond the one its send already holds: a name for
    /// every take of every draft, less that one; never below 0.
    /// </summary>
    public static int FurtherNamesFor(int drafts, int perDraft) => Math.Max(0, drafts * perDraft - 1);
}
