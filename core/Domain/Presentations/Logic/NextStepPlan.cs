using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>
/// Works out what is left to do on a presentation, in the order to do it: first saying who and
/// where the drawn shots show, then what each shot needs next in board order (a picture many
/// shots share once, at the first shot that needs it), then pictures to make again, then the
/// presentation's own steps not done. Steps put aside come last.
/// </summary>
public static class NextStepPlan
{
    /// <summary>
    /// The steps with work left. Shots in <paramref name="heldLinkShotIDs"/> stay in the link step
    /// while their rows are being changed, even once their links are saved. A file counts while it
    /// is listed in <paramref name="media"/> and not missing.
    /// </summary>
    public static IReadOnlyList<NextStep> Of(Presentation presentation, Storyboard storyboard,
        IReadOnlySet<Guid> heldLinkShotIDs, IEnumerable<MediaItem> media)
    {
        var rows = media.ToList();
        var onDisk = rows.Where(row => !row.IsMissing).Select(row => row._id).ToHashSet();
        var shotSteps = new List<(string Key, NextStep Step)>();
        var linkShots = new List<Guid>();

        foreach (var shot in storyboard.Keyframes.OrderBy(card => card.Sequence))
        {
            if (heldLinkShotIDs.Contains(shot._id) || NeedsLinks(storyboard, shot))
            {
                linkShots.Add(shot._id);
                continue;
            }

            if (KeyframeRequirements.Of(storyboard, shot, rows).FirstMissing is not { } missing
                || StepFor(storyboard, shot, missing, rows) is not { } step)
            {
                continue;
            }

            var key = $"{step.Action!.Requirement.Kind}:{step.Action.Requirement.SubjectID:N}";
            var same = shotSteps.FirstOrDefault(found => found.Key == key).Step;
            if (same is null)
            {
                shotSteps.Add((key, step));
            }
            else
            {
                same.KeyframeIDs = [.. same.KeyframeIDs, shot._id];
            }
        }

        // A picture is worked on for every shot drawn with it, not only those it is the first need of.
        foreach (var (_, step) in shotSteps)
        {
            if (step.Target is { } target && IsReference(target))
            {
                step.KeyframeIDs = ShotsUsing(storyboard, target);
            }
        }

        var steps = new List<NextStep>();
        if (linkShots.Count > 0)
        {
            steps.Add(new NextStep { Kind = NextStepKind.Link, KeyframeIDs = linkShots });
        }

        steps.AddRange(shotSteps.Select(found => found.Step));
        steps.AddRange(Replaced(storyboard, rows, onDisk, shotSteps.Select(found => found.Step.Target)));
        steps.AddRange(VideoProjectSteps.For(presentation)
            .Where(step => !step.IsDone)
            .Select(step => new NextStep { Kind = NextStepKind.Guide, Step = step }));

        foreach (var step in steps.Where(step => step.Target is not null))
        {
            step.Mark = NextStepMarks.Find(storyboard, step.Target!);
            step.IsSetAside = step.Mark?.IsSetAside ?? false;
        }

        return [.. steps.Where(step => !step.IsSetAside), .. steps.Where(step => step.IsSetAside)];
    }

    /// <summary>
    /// Whether a drawn (generated) shot has not been told who is on screen, or where it is set, or
    /// the place it was set in was deleted.
    /// </summary>
    private static bool NeedsLinks(Storyboard storyboard, Keyframe shot) =>
        KeyframeMakings.Of(shot) == KeyframeMaking.Generated
        && (!shot.NoOneOnScreen && shot.Characters.Count == 0
            || storyboard.Locations.All(location => location._id != shot.LocationID));

    /// <summary>
    /// The step for the first thing a shot still needs: the picture it is drawn with, where that is
    /// what is missing; the shot's clip; or the need itself, done on the shot's screen.
    /// </summary>
    private static NextStep? StepFor(Storyboard storyboard, Keyframe shot, KeyframeRequirement missing,
        List<MediaItem> rows)
    {
        switch (missing.Kind)
        {
            case KeyframeRequirementKind.Character or KeyframeRequirementKind.Location or KeyframeRequirementKind.LocationView:
                if (ReferenceOf(storyboard, shot, missing) is not { } reference)
                {
                    return null;
                }

                var isLost = TakeTargets.LinkedMediaID(storyboard, reference) is not null;
                return Step(shot, reference, new KeyframeRequirement
                {
                    Kind = isLost ? KeyframeRequirementKind.ReferenceImageLost : KeyframeRequirementKind.MissingReference,
                    SubjectID = reference.SubjectID,
                    SubjectName = missing.SubjectName,
                    ToMeet = isLost ? missing.ToMeet + " again: its file is gone" : missing.ToMeet,
                });

            case KeyframeRequirementKind.StartImage
                when KeyframeMakings.Of(shot) == KeyframeMaking.Generated
                     && MadeFromState.Of(storyboard, shot, rows) == MadeFromStateKind.SourceGone:
                // Blocked, it makes nothing until another source is chosen, so it has no result to wait for.
                return Step(shot, null, new KeyframeRequirement
                {
                    Kind = KeyframeRequirementKind.ReferenceSourceGone,
                    SubjectID = shot._id,
                    IsBlocked = true,
                    ToMeet = $"The picture shot {shot.ShotName()}'s start image was to be made from is gone. "
                             + "Choose another source, or make the start image from the shot's own words.",
                });

            case KeyframeRequirementKind.MissingShotImage:
                return Step(shot, new TakeTarget(TakeTargetKind.ShotImage, shot._id), new KeyframeRequirement
                {
                    Kind = KeyframeRequirementKind.MissingShotImage,
                    SubjectID = shot._id,
                    ToMeet = missing.ToMeet,
                });

            default:
                return Step(shot, null, new KeyframeRequirement
                {
                    Kind = missing.Kind,
                    // A need about no record of its own is about the shot.
                    SubjectID = missing.SubjectID == Guid.Empty ? shot._id : missing.SubjectID,
                    SubjectName = missing.SubjectName,
                    IsBrokenLink = missing.IsBrokenLink,
                    ToMeet = missing.ToMeet,
                });
        }
    }

    /// <summary>
    /// The picture a shot is missing for a person or place in it: the outfit's picture where the
    /// outfit has one linked, else the character's sheet; the view's picture; the location's.
    /// </summary>
    private static TakeTarget? ReferenceOf(Storyboard storyboard, Keyframe shot, KeyframeRequirement missing)
    {
        switch (missing.Kind)
        {
            case KeyframeRequirementKind.Character:
                var link = shot.Characters.FirstOrDefault(candidate => candidate.CharacterSheetID == missing.SubjectID);
                var outfit = storyboard.CharacterSheets
                    .FirstOrDefault(sheet => sheet._id == missing.SubjectID)?.Variants
                    .FirstOrDefault(variant => variant._id == link?.CharacterVariantID);
                return outfit?.MediaItemID is not null
                    ? new TakeTarget(TakeTargetKind.Picture, outfit._id)
                    : new TakeTarget(TakeTargetKind.Character, missing.SubjectID);

            case KeyframeRequirementKind.LocationView:
                return new TakeTarget(TakeTargetKind.Picture, missing.SubjectID);

            case KeyframeRequirementKind.Location:
                return new TakeTarget(TakeTargetKind.Place, missing.SubjectID);

            default:
                return null;
        }
    }

    private static NextStep Step(Keyframe shot, TakeTarget? target, KeyframeRequirement requirement) => new()
    {
        Kind = NextStepKind.ShotAction,
        KeyframeIDs = [shot._id],
        Action = new NextStepAction(requirement),
        Target = target,
    };

    /// <summary>
    /// Pictures shots are drawn with, not already asked for, that are on disk but were made from a
    /// picture replaced since their prompt was copied, or whose prompt was copied again after they
    /// were made, so a new one is on its way.
    /// </summary>
    private static IEnumerable<NextStep> Replaced(Storyboard storyboard, List<MediaItem> rows, HashSet<Guid> onDisk,
        IEnumerable<TakeTarget?> asked)
    {
        var askedFor = asked.OfType<TakeTarget>().ToHashSet();

        foreach (var mark in storyboard.NextStepMarks)
        {
            var target = mark.Target;
            if (!IsReference(target)
                || askedFor.Contains(target)
                || mark.Sources.Count == 0
                || TakeTargets.LinkedMediaID(storyboard, target) is not { } linkedID
                || !onDisk.Contains(linkedID))
            {
                continue;
            }

            var isReplaced = TakeSources.Of(storyboard, target).Any(source => !mark.Sources.Contains(source));
            var madeAt = rows.FirstOrDefault(row => row._id == linkedID)?.Take?.MadeAt;
            var isRemaking = madeAt < mark.PromptCopiedAt;
            if (!isReplaced && !isRemaking)
            {
                continue;
            }

            yield return new NextStep
            {
                Kind = NextStepKind.ShotAction,
                KeyframeIDs = ShotsUsing(storyboard, target),
                Target = target,
                Action = new NextStepAction(new KeyframeRequirement
                {
                    Kind = KeyframeRequirementKind.ReferenceSourceReplaced,
                    SubjectID = target.SubjectID,
                    ToMeet = "Make it again from the picture it is made from now",
                }),
            };
        }
    }

    /// <summary>Whether the target is a picture shots are drawn with, rather than a shot's own.</summary>
    private static bool IsReference(TakeTarget target) =>
        target.Kind is TakeTargetKind.Character or TakeTargetKind.Place or TakeTargetKind.Thing or TakeTargetKind.Picture;

    /// <summary>The shots drawn with the picture, in board order.</summary>
    private static List<Guid> ShotsUsing(Storyboard storyboard, TakeTarget target) =>
        [.. storyboard.Keyframes
            .Where(shot => UsesReference(shot, target))
            .OrderBy(shot => shot.Sequence)
            .Select(shot => shot._id)];

    /// <summary>
    /// Whether a shot is drawn with the picture: its character, outfit, location, view, prop or
    /// state. A shot with no one on screen is drawn with none of its characters.
    /// </summary>
    private static bool UsesReference(Keyframe shot, TakeTarget target) => target.Kind switch
    {
        TakeTargetKind.Character => !shot.NoOneOnScreen && shot.Characters.Any(link => link.CharacterSheetID == target.SubjectID),
        TakeTargetKind.Place => shot.LocationID == target.SubjectID,
        TakeTargetKind.Thing => shot.Props.Any(link => link.PropID == target.SubjectID),
        TakeTargetKind.Picture => !shot.NoOneOnScreen && shot.Characters.Any(link => link.CharacterVariantID == target.SubjectID)
                                  || shot.LocationViewID == target.SubjectID
                                  || shot.Props.Any(link => link.PropStateID == target.SubjectID),
        _ => false,
    };
}
