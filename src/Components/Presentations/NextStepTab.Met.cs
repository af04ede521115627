namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>Whether a step that left the list left it because its work is done.</summary>
public partial class NextStepTab
{
    /// <summary>
    /// Whether the work of a step that dropped out of the list is done, so it earns a "Done" beat,
    /// rather than having gone some other way (its shot or record deleted, its step taken out):
    /// the folder found; the guide step ticked; every drawn shot told who and where; the step's
    /// result linked and on disk; or, for a need met on the shot's screen, every shot still there
    /// that had it now meeting it.
    /// </summary>
    private bool IsMet(NextStepEntry entry, Storyboard storyboard)
    {
        if (entry.Step is not { } step)
        {
            return HasFolder;
        }

        switch (step.Kind)
        {
            case NextStepKind.Guide:
                IReadOnlyList<PresentationStep> steps = VideoProjectSteps.For(Presentation);
                PresentationStep? now = steps.FirstOrDefault(candidate => candidate._id == step.Step!._id)
                    ?? steps.FirstOrDefault(candidate => candidate.Title == step.Step!.Title);
                return now?.IsDone ?? false;

            case NextStepKind.Link:
                List<Keyframe> linked = Shots(step, storyboard);
                return linked.Count > 0 && linked.All(card =>
                    (card.NoOneOnScreen || card.Characters.Count > 0)
                    && storyboard.Locations.Any(location => location._id == card.LocationID));

            default:
                if (step.Target is { } target)
                {
                    return TakeTargets.LinkedMediaID(storyboard, target) is { } resultID
                           && Handle!.MediaByID.TryGetValue(resultID, out var result)
                           && !result.IsMissing;
                }

                List<Keyframe> shots = Shots(step, storyboard);
                KeyframeRequirementKind kind = step.Action!.Requirement.Kind;
                return shots.Count > 0 && shots.All(card =>
                    KeyframeRequirements.Of(storyboard, card, Handle!.MediaByID.Values).Requirements
                        .All(requirement => requirement.Kind != kind || requirement.IsMet));
        }
    }

    /// <summary>The step's shots that are still on the storyboard.</summary>
    private static List<Keyframe> Shots(NextStep step, Storyboard storyboard) =>
        [.. step.KeyframeIDs
            .Select(id => storyboard.Keyframes.FirstOrDefault(card => card._id == id))
            .OfType<Keyframe>()];
}
