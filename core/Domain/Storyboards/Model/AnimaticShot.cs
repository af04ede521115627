namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// One shot of the cut as it stood when the animatic was approved: which shot, how long it ran and
/// which picture it showed.
/// </summary>
public sealed class AnimaticShot
{
    /// <summary>The shot.</summary>
    public Guid KeyframeID { get; set; }

    /// <summary>Its seconds then.</summary>
    public double DurationSeconds { get; set; }

    /// <summary>Its start image then, where it had one.</summary>
    public Guid? ImageMediaItemID { get; set; }
}
