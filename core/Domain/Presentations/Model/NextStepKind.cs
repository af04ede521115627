namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>What sort of thing a presentation's next step asks for.</summary>
public enum NextStepKind
{
    /// <summary>One of the presentation's own steps, ticked off by hand.</summary>
    Guide,

    /// <summary>Saying who and where the drawn shots show, for all of them at once.</summary>
    Link,

    /// <summary>Something one or more shots need, such as a picture to make or a field to fill.</summary>
    ShotAction,
}
