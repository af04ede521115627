using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The lighting and mood a record falls back on while its own are blank, each with where it comes
/// from, so a blank look field can show what will be used and why.
/// </summary>
/// <param name="Lighting">The lighting used while the record's own is blank.</param>
/// <param name="Mood">The mood used while the record's own is blank.</param>
public sealed record KeyframeLook(LookValue Lighting, LookValue Mood)
{
    /// <summary>What a location's blank lighting and mood follow: the base prompt's.</summary>
    public static KeyframeLook InheritedByLocation(BasePrompt basePrompt) => new(
        LookValue.From(basePrompt.Lighting, LookSource.Default),
        LookValue.From(basePrompt.Mood, LookSource.Default));

    /// <summary>
    /// What a view's blank lighting and mood follow: the location's where it has its own, otherwise
    /// the base prompt's.
    /// </summary>
    public static KeyframeLook InheritedByView(BasePrompt basePrompt, Location location) => new(
        FirstSet(LookValue.From(location.Lighting, LookSource.Location), LookValue.From(basePrompt.Lighting, LookSource.Default)),
        FirstSet(LookValue.From(location.Mood, LookSource.Location), LookValue.From(basePrompt.Mood, LookSource.Default)));

    /// <summary>
    /// What a shot's blank lighting and mood follow: the view's it is drawn in where that has its
    /// own, then its location's, then the base prompt's.
    /// </summary>
    public static KeyframeLook Of(Storyboard storyboard, Keyframe keyframe)
    {
        var location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == keyframe.LocationID);
        var view = KeyframeLocation.ViewOf(storyboard, keyframe);
        var above = location is null ? InheritedByLocation(storyboard.BasePrompt) : InheritedByView(storyboard.BasePrompt, location);

        return new KeyframeLook(
            FirstSet(LookValue.From(view?.Lighting, LookSource.Shot), above.Lighting),
            FirstSet(LookValue.From(view?.Mood, LookSource.Shot), above.Mood));
    }

    /// <summary>The nearer value where it is set, otherwise the one above it.</summary>
    private static LookValue FirstSet(LookValue nearer, LookValue above) =>
        nearer.Source == LookSource.Empty ? above : nearer;
}

/// <summary>A lighting or mood a blank field falls back on, and where it comes from.</summary>
/// <param name="Text">The value, trimmed; empty for <see cref="LookSource.Empty"/>.</param>
/// <param name="Source">Where the value is set.</param>
public sealed record LookValue(string Text, LookSource Source)
{
    /// <summary>Nothing to fall back on: no record above has the value.</summary>
    public static LookValue Empty { get; } = new("", LookSource.Empty);

    /// <summary>
    /// The value as set at <paramref name="source"/>; <see cref="Empty"/> where it is blank there.
    /// </summary>
    internal static LookValue From(string? text, LookSource source) =>
        string.IsNullOrWhiteSpace(text) ? Empty : new LookValue(text.Trim(), source);
}

/// <summary>Where a lighting or mood that a blank field falls back on is set.</summary>
public enum LookSource
{
    /// <summary>Nowhere: there is nothing to fall back on.</summary>
    Empty,

    /// <summary>On the base prompt, the storyboard's default.</summary>
    Default,

    /// <summary>On the location.</summary>
    Location,

    /// <summary>On the view of the location the shot is set in.</summary>
    Shot,
}
