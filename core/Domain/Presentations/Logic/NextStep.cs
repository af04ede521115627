using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>
/// One thing to do next on a presentation: one of its own steps, saying who and where the drawn
/// shots show, or something shots need, with the result it makes where it makes one.
/// </summary>
public sealed class NextStep
{
    /// <summary>What sort of thing the step asks for.</summary>
    public NextStepKind Kind { get; set; }

    /// <summary>The presentation's own step, for a <see cref="NextStepKind.Guide"/> step; otherwise null.</summary>
    public PresentationStep? Step { get; set; }

    /// <summary>
    /// The shots the step is for, in board order: the drawn shots without links for a
    /// <see cref="NextStepKind.Link"/> step, the shots that need the thing for a
    /// <see cref="NextStepKind.ShotAction"/>; empty for a guide step.
    /// </summary>
    public IReadOnlyList<Guid> KeyframeIDs { get; set; } = [];

    /// <summary>What the shots need, for a <see cref="NextStepKind.ShotAction"/> step; otherwise null.</summary>
    public NextStepAction? Action { get; set; }

    /// <summary>The slot the step's result fills, where it makes a picture or a clip; otherwise null.</summary>
    public TakeTarget? Target { get; set; }

    /// <summary>What the storyboard keeps about the target's result not made yet, where it keeps anything.</summary>
    public NextStepMark? Mark { get; set; }

    /// <summary>Whether the writer put the step aside with "Not now", so it comes after the rest.</summary>
    public bool IsSetAside { get; set; }
}

/// <summary>The need a shot step is about: which need, about which record, and what meets it.</summary>
/// <param name="Requirement">The need, its subject the record it is about (the shot itself for a need of its own).</param>
public sealed record NextStepAction(KeyframeRequirement Requirement);

/// <summary>The words a next step is shown with.</summary>
/// <param name="Eyebrow">The short line above the title saying what sort of step it is, such as "Shot 4".</param>
/// <param name="Title">What to do, as a short instruction.</param>
/// <param name="Why">Why it is the thing to do now.</param>
/// <param name="Unlocks">What doing it unlocks.</param>
public sealed record NextStepText(string Eyebrow, string Title, string Why, string Unlocks);
