namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>How far a shot's work has come, as the writer marks it on the shot.</summary>
public enum KeyframeStatus
{
    /// <summary>Not started.</summary>
    Todo,

    /// <summary>Being worked on.</summary>
    InProgress,

    /// <summary>Finished.</summary>
    Done,
}
