using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The file a target's next result is expected under: the name a next-step mark handed out while it
/// is still unspent, otherwise the first take name not yet taken.
/// </summary>
public static class ExpectedTakeFile
{
    /// <summary>
    /// The name, relative to the bin folder, the target's next result is to be saved under, or null
    /// when the target is no longer on the storyboard. <paramref name="isTaken"/> is asked with store
    /// paths.
    /// </summary>
    public static string? Name(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows,
        Func<string, bool> isTaken)
    {
        if (!TakeTargets.Exists(storyboard, target))
        {
            return null;
        }

        var rowList = rows.ToList();

        // A handed-out name stays the one to save under until a file there is taken or spent.
        if (NextStepMarks.Find(storyboard, target)?.ExpectedFileName is { Length: > 0 } marked
            && !isTaken(TakeFileNames.StorePath(storyboard, marked))
            && !IsSpent(storyboard, target, rowList, marked))
        {
            return marked;
        }

        return Reserve(storyboard, target, rowList, isTaken)?.Name;
    }

    /// <summary>
    /// The first take name from the target's next number on that <paramref name="isTaken"/> does not
    /// report, with its number; null when the target is no longer on the storyboard.
    /// </summary>
    public static ReservedTake? Reserve(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows,
        Func<string, bool> isTaken)
    {
        if (!TakeTargets.Exists(storyboard, target))
        {
            return null;
        }

        for (var number = NextNumber(target, rows); ; number++)
        {
            var name = TakeFileNames.NameOf(storyboard, target, number)!;

            if (!isTaken(TakeFileNames.StorePath(storyboard, name)))
            {
                return new ReservedTake(name, number);
            }
        }
    }

    /// <summary>
    /// The listed file saved under the expected name, ready to link; none while it is the one
    /// already linked.
    /// </summary>
    public static MediaItem? Match(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();

        if (Name(storyboard, target, rowList, _ => false) is not { } name)
        {
            return null;
        }

        var path = TakeFileNames.StorePath(storyboard, name);
        var linkedID = TakeTargets.LinkedMediaID(storyboard, target);

        return rowList.FirstOrDefault(row => !row.IsMissing
                                             && row._id != linkedID
                                             && string.Equals(row.RelativePath, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The number the target's next take gets: one past the highest recorded, starting at 1.</summary>
    public static int NextNumber(TakeTarget target, IEnumerable<MediaItem> rows) =>
        rows.Where(row => row.Take?.Target == target)
            .Select(row => row.Take!.Number)
            .DefaultIfEmpty(0)
            .Max() + 1;

    /// <summary>Whether a listed file under the name is already the target's link or some take.</summary>
    private static bool IsSpent(Storyboard storyboard, TakeTarget target, List<MediaItem> rows, string name)
    {
        var path = TakeFileNames.StorePath(storyboard, name);
        var linkedID = TakeTargets.LinkedMediaID(storyboard, target);

        return rows.Any(row => !row.IsMissing
                               && string.Equals(row.RelativePath, path, StringComparison.OrdinalIgnoreCase)
                               && (row.Take is not null || row._id == linkedID));
    }
}

/// <summary>A take name held for a result on its way, and the take number it carries.</summary>
public sealed record ReservedTake(string Name, int Number);
