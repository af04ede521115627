namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>Which kind of made-from line a shot gets, the way its card and its screen word it.</summary>
public enum MadeFromLineState
{
    /// <summary>The start image is still to be made from its source.</summary>
    NotMade,

    /// <summary>The start image was made from its source, which is as it was.</summary>
    Current,

    /// <summary>The source's picture was replaced since, so the start image may be out of date.</summary>
    SourceReplaced,

    /// <summary>The source shot has no picture yet, so it has to be made first.</summary>
    MakeSourceFirst,

    /// <summary>The source no longer exists.</summary>
    SourceGone,
}
