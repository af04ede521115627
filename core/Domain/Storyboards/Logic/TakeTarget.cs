namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The thing a take is made for: what kind of slot it fills, and the record that holds the slot.</summary>
public sealed record TakeTarget(TakeTargetKind Kind, Guid SubjectID);

/// <summary>The kinds of slot a take can fill.</summary>
public enum TakeTargetKind
{
    /// <summary>A shot's clip, made by generation.</summary>
    Keyframe,

    /// <summary>A shot's start image.</summary>
    KeyframeImage,

    /// <summary>A shot's file, put in its video slot.</summary>
    KeyframeVideo,
}
