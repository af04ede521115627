namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The sections of a shot's screen, in the order a shot is worked through.</summary>
public enum ShotSection
{
    Story,
    WhoAndWhere,
    StartImage,
    Clip,
    File,
}
