namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>Where a shot's footage comes from when it is filmed rather than generated; unset on a shot that has none.</summary>
public enum KeyframeSource
{
    /// <summary>Filmed with a camera, supplied as a recording.</summary>
    Recording,

    /// <summary>Captured from a screen, following a route through an app or a site.</summary>
    ScreenRecording,
}
