using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// What a storyboard keeps about a result not made yet: the file name handed out for it, so the
/// result is saved and found under that name wherever the step is shown.
/// </summary>
public sealed class NextStepMark : PersistableEntityMinimal
{
    /// <summary>The thing the result is for.</summary>
    public TakeTarget Target { get; set; } = null!;

    /// <summary>The name, relative to the bin folder, the result is to be saved under; null until one is handed out.</summary>
    public string? ExpectedFileName { get; set; }

    /// <summary>When the target's prompt was last copied to be made elsewhere; null while it never was.</summary>
    public DateTimeOffset? PromptCopiedAt { get; set; }

    /// <summary>
    /// The pictures the target was to be made from when its prompt was copied, so a result made
    /// from a picture replaced since can be told apart.
    /// </summary>
    public List<Guid> Sources { get; set; } = [];

    /// <summary>Whether the writer put the target's step aside with "Not now", so other work comes first.</summary>
    public bool IsSetAside { get; set; }
}
