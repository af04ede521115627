using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Keeps the storyboard's next-step marks: the names handed out for results not made yet.</summary>
public static class NextStepMarks
{
    /// <summary>The target's mark, if it has one.</summary>
    public static NextStepMark? Find(Storyboard storyboard, TakeTarget target) =>
        storyboard.NextStepMarks.FirstOrDefault(mark => mark.Target == target);

    /// <summary>
    /// Hands out the name the target's result is expected under, measured against the paths
    /// <paramref name="isTaken"/> reports, unless the target already has one.
    /// </summary>
    public static void Expect(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows,
        Func<string, bool> isTaken)
    {
        var mark = Find(storyboard, target);

        if (mark?.ExpectedFileName is { Length: > 0 }
            || ExpectedTakeFile.Name(storyboard, target, rows, isTaken) is not { } name)
        {
            return;
        }

        if (mark is null)
        {
            mark = new NextStepMark { Target = target };
            storyboard.NextStepMarks.Add(mark);
        }

        mark.ExpectedFileName = name;
    }

    /// <summary>
    /// Remembers that the target's prompt was copied at <paramref name="at"/>, with the pictures it
    /// was to be made from then.
    /// </summary>
    public static void Copied(Storyboard storyboard, TakeTarget target, DateTimeOffset at, IEnumerable<Guid> sources)
    {
        var mark = Ensure(storyboard, target);
        mark.PromptCopiedAt = at;
        mark.Sources = [.. sources];
    }

    /// <summary>Puts the target's step aside, or brings it back with false.</summary>
    public static void SetAside(Storyboard storyboard, TakeTarget target, bool isSetAside) =>
        Ensure(storyboard, target).IsSetAside = isSetAside;

    /// <summary>The target's mark, added to the storyboard first where it has none.</summary>
    private static NextStepMark Ensure(Storyboard storyboard, TakeTarget target)
    {
        if (Find(storyboard, target) is { } mark)
        {
            return mark;
        }

        mark = new NextStepMark { Target = target };
        storyboard.NextStepMarks.Add(mark);
        return mark;
    }

    /// <summary>Drops the marks of targets no longer on the storyboard.</summary>
    public static void Prune(Storyboard storyboard) =>
        storyboard.NextStepMarks.RemoveAll(mark => !TakeTargets.Exists(storyboard, mark.Target));
}
