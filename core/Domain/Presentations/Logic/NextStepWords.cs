using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>
/// The words a next step is shown with: what sort of step it is, what to do, why now and what it
/// unlocks, with the lines around it (what else reuses it, what it is waiting for, what to ask the
/// chat).
/// </summary>
public static class NextStepWords
{
    /// <summary>Above this many shots, a list of shots is given as a count instead of by number.</summary>
    private const int MostShotsNamed = 4;

    /// <summary>The step's eyebrow, title, reason and what it unlocks.</summary>
    public static NextStepText Of(NextStep step, Presentation presentation, Storyboard storyboard)
    {
        if (step.Kind == NextStepKind.Guide)
        {
            return Guide(step.Step!, presentation);
        }

        var shots = ShotsOf(step, storyboard);
        if (step.Kind == NextStepKind.Link)
        {
            return new NextStepText(
                "Who and where",
                shots.Count == 1
                    ? $"Say who and where shot {shots[0].ShotName()} shows"
                    : $"Say who and where {Count(shots.Count, "drawn shot")} show",
                "A shot is drawn with the characters and the place it is linked to. "
                + "The rows below are guessed from each shot's words: check them, then confirm.",
                "Each shot's picture can then be drawn with its characters and its place.");
        }

        var requirement = step.Action!.Requirement;
        var first = shots.FirstOrDefault()?.ShotName() ?? "";
        switch (requirement.Kind)
        {
            case KeyframeRequirementKind.MissingReference:
            case KeyframeRequirementKind.ReferenceImageLost:
            case KeyframeRequirementKind.ReferenceSourceReplaced:
                var picture = PictureOf(storyboard, step.Target!);
                var (title, why) = requirement.Kind switch
                {
                    KeyframeRequirementKind.MissingReference =>
                        ($"Make {picture}", $"{Capitalised(ShotList(shots))} {(shots.Count == 1 ? "is" : "are")} drawn with it."),
                    KeyframeRequirementKind.ReferenceImageLost =>
                        ($"Make {picture} again", $"Its file is gone from the media folder, and {ShotList(shots)} {(shots.Count == 1 ? "is" : "are")} drawn with it."),
                    _ =>
                        ($"Make {picture} again", "The picture it was made from has been replaced since, so it may no longer match."),
                };
                return new NextStepText(
                    KindOf(storyboard, step.Target!),
                    title,
                    why,
                    shots.Count == 0
                        ? "It matches the pictures it is made from."
                        : $"{Capitalised(ShotList(shots))} can then be drawn.");

            case KeyframeRequirementKind.ReferenceSourceGone:
                return new NextStepText(
                    $"Shot {first}",
                    $"Choose what shot {first} is made from",
                    "The picture its start image was to be made from is gone.",
                    $"Shot {first}'s start image can then be made.");

            case KeyframeRequirementKind.MissingShotImage:
                return new NextStepText(
                    $"Shot {first}",
                    $"Make shot {first}",
                    "Its start image and how it moves are ready, so the clip can be made.",
                    $"Shot {first} is made, ready for the edit.");

            default:
                return new NextStepText(
                    Capitalised(ShotList(shots)),
                    requirement.ToMeet,
                    shots.Count == 1
                        ? $"It is the first thing shot {first} still needs."
                        : $"It is the first thing {ShotList(shots)} still need.",
                    shots.Count == 1
                        ? $"Shot {first} moves on to what it needs next."
                        : "The shots move on to what they need next.");
        }
    }

    /// <summary>
    /// A second question the chat offers about the step, beside the general one; null where the
    /// step gives none.
    /// </summary>
    public static string? QuickPrompt(NextStep step, Storyboard storyboard)
    {
        if (step.Kind == NextStepKind.Guide)
        {
            return string.IsNullOrWhiteSpace(step.Step?.Title)
                ? null
                : $"Help me with the step \"{step.Step!.Title.Trim()}\": what is left to do?";
        }

        if (step.Kind == NextStepKind.Link)
        {
            return "Which characters and locations do the drawn shots without links show?";
        }

        var shots = ShotsOf(step, storyboard);
        var first = shots.FirstOrDefault()?.ShotName() ?? "";
        return step.Action!.Requirement.Kind switch
        {
            KeyframeRequirementKind.MissingReference or KeyframeRequirementKind.ReferenceImageLost
                or KeyframeRequirementKind.ReferenceSourceReplaced =>
                $"Check the prompt for {PictureOf(storyboard, step.Target!)} before I make it.",
            KeyframeRequirementKind.ReferenceSourceGone => $"What should shot {first}'s start image be made from now?",
            _ when shots.Count == 0 => null,
            _ => $"What does shot {first} still need, and how do I do it?",
        };
    }

    /// <summary>
    /// How many shots share the step's picture, such as "used in 3 shots", where more than one
    /// does; otherwise null.
    /// </summary>
    public static string? ReuseNote(NextStep step, Storyboard storyboard)
    {
        if (step.Kind != NextStepKind.ShotAction || step.Target is null
            || step.Target.Kind is TakeTargetKind.Keyframe or TakeTargetKind.KeyframeImage or TakeTargetKind.KeyframeVideo)
        {
            return null;
        }

        var count = ShotsOf(step, storyboard).Count;
        return count > 1 ? $"used in {count} shots" : null;
    }

    /// <summary>What a step whose prompt was copied is waiting for: its result, under the name handed out for it.</summary>
    public static string WaitingLine(NextStep step, Storyboard storyboard) =>
        step.Mark?.ExpectedFileName is { Length: > 0 } name
            ? $"Waiting for {TakeFileNames.StorePath(storyboard, name)} in the media folder."
            : "Waiting for the result in the media folder.";

    /// <summary>A guide step's words: its place in the list, its title, its purpose and the step after it.</summary>
    private static NextStepText Guide(PresentationStep step, Presentation presentation)
    {
        var steps = VideoProjectSteps.For(presentation);
        var index = IndexOf(steps, step);
        var next = steps.Skip(index + 1).FirstOrDefault(candidate => !candidate.IsDone);

        return new NextStepText(
            $"Step {index + 1} of {steps.Count}",
            string.IsNullOrWhiteSpace(step.Title) ? "Untitled step" : step.Title.Trim(),
            string.IsNullOrWhiteSpace(step.Purpose)
                ? "One of this presentation's steps, not done yet."
                : step.Purpose.Trim(),
            next is null
                ? "It is the last step left."
                : $"Next: {(string.IsNullOrWhiteSpace(next.Title) ? "Untitled step" : next.Title.Trim())}.");
    }

    /// <summary>Where a step stands in the list: by its ID, or, when no ID matches, by its title among the usual steps.</summary>
    private static int IndexOf(IReadOnlyList<PresentationStep> steps, PresentationStep step)
    {
        for (var index = 0; index < steps.Count; index++)
        {
            if (steps[index]._id == step._id)
            {
                return index;
            }
        }

        for (var index = 0; index < steps.Count; index++)
        {
            if (steps[index].Title == step.Title)
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>The step's shots still on the storyboard, in board order.</summary>
    private static List<Keyframe> ShotsOf(NextStep step, Storyboard storyboard) =>
        [.. step.KeyframeIDs
            .Select(id => storyboard.Keyframes.FirstOrDefault(shot => shot._id == id))
            .OfType<Keyframe>()
            .OrderBy(shot => shot.Sequence)];

    /// <summary>Shots by number, such as "shot 3", "shots 3 and 5" or "shots 3, 5 and 7"; a count past a few.</summary>
    private static string ShotList(IReadOnlyList<Keyframe> shots)
    {
        if (shots.Count == 0)
        {
            return "no shot";
        }

        if (shots.Count == 1)
        {
            return "shot " + shots[0].ShotName();
        }

        if (shots.Count > MostShotsNamed)
        {
            return Count(shots.Count, "shot");
        }

        var names = shots.Select(shot => shot.ShotName()).ToList();
        return "shots " + string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
    }

    private static string Count(int count, string noun) =>
        count.ToString(CultureInfo.InvariantCulture) + " " + noun + (count == 1 ? "" : "s");

    private static string Capitalised(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>What sort of picture the target is, as the eyebrow says it.</summary>
    private static string KindOf(Storyboard storyboard, TakeTarget target)
    {
        var id = target.SubjectID;
        return target.Kind switch
        {
            TakeTargetKind.Character => "Character sheet",
            TakeTargetKind.Place => "Location",
            TakeTargetKind.Thing => "Prop",
            TakeTargetKind.Picture when storyboard.CharacterSheets.Any(sheet => sheet.Variants.Any(variant => variant._id == id)) => "Outfit",
            TakeTargetKind.Picture when storyboard.Locations.Any(location => location.Views.Any(view => view._id == id)) => "Location view",
            TakeTargetKind.Picture => "Prop state",
            _ => "Picture",
        };
    }

    /// <summary>The picture the target is, named, such as "the sheet for Anna" or "the image of Kitchen · Window".</summary>
    private static string PictureOf(Storyboard storyboard, TakeTarget target)
    {
        var id = target.SubjectID;
        switch (target.Kind)
        {
            case TakeTargetKind.Character:
                return $"the sheet for {NameOr(storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == id)?.Name, "the unnamed character")}";

            case TakeTargetKind.Place:
                return $"the reference image for {NameOr(storyboard.Locations.FirstOrDefault(location => location._id == id)?.Name, "the unnamed location")}";

            case TakeTargetKind.Thing:
                return $"the reference image for {NameOr(storyboard.Props.FirstOrDefault(prop => prop._id == id)?.Name, "the unnamed prop")}";

            case TakeTargetKind.Picture:
                foreach (var sheet in storyboard.CharacterSheets)
                {
                    if (sheet.Variants.FirstOrDefault(variant => variant._id == id) is { } variant)
                    {
                        return $"the picture of {NameOr(sheet.Name, "the unnamed character")} in {NameOr(variant.Outfit, "the unnamed outfit")}";
                    }
                }

                foreach (var location in storyboard.Locations)
                {
                    if (location.Views.FirstOrDefault(view => view._id == id) is { } view)
                    {
                        return $"the image of {NameOr(location.Name, "the unnamed location")} · {NameOr(view.Name, "unnamed view")}";
                    }
                }

                var prop = TakeTargets.OwnerOfState(storyboard, id);
                var state = TakeTargets.FindState(storyboard, id);
                return $"the picture of {NameOr(prop?.Name, "the unnamed prop")} · {NameOr(state?.Name, "unnamed state")}";

            default:
                return "the picture";
        }
    }

    private static string NameOr(string? name, string fallback) =>
        string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
}
