namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// Where the editor's back button points, for whichever tab the editor was opened from.
/// </summary>
public sealed record ShotReturn(string? TabKey, string Label);
