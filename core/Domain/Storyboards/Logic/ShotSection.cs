namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The sections of a shot's screen, in the order a shot is worked through.</summary>
public enum ShotSection
{
    Story,
    WhoAndWhere,
    StartImage,

    /// <summary>The start image section, as the shot cards name it.</summary>
    Images = StartImage,

    /// <summary>The start image section, as the next step's drawn shot rows name the place a shot's picture is.</summary>
    Image = StartImage,

    Clip,
    File,

    /// <summary>The start image section, as a shot made from another names the place its prompt is written.</summary>
    Prompt = StartImage,

    /// <summary>The clip section, as the shot's picture names the place its clip is made and played.</summary>
    AnimationAndEditing = Clip,

    /// <summary>The story section, as the shot's picture names the place its narration and captions are written.</summary>
    AudioAndTranscription = Story,
}
