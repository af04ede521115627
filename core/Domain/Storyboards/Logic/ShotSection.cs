namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The sections of a shot's screen, in the order a shot is worked through.</summary>
public enum ShotSection
{
    Story,
    WhoAndWhere,
    StartImage,

    /// <summary>The start image section, as the shot cards name it.</summary>
    Images = StartImage,

    Clip,
    File,
}
