using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// What the producer wrote was wrong with earlier takes, carried into the prompt for the next one so
/// the same mistake is not made again.
/// </summary>
public static class TakeLessons
{
    /// <summary>
    /// The prompt with the notes of the given takes added at its end, in take order, each once
    /// whatever its letter case. A prompt whose takes have no notes is returned as it was.
    /// </summary>
    public static string Append(string text, IEnumerable<MediaItem> takes)
    {
        var notes = takes
            .Where(row => row.Take is not null)
            .OrderBy(row => row.Take!.Number)
            .Select(row => (row.Take!.Note ?? "").Trim())
            .Where(note => note.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (notes.Count == 0)
        {
            return text;
        }

        var lessons = "What was wrong with earlier takes, to get right this time:\n"
                      + string.Join("\n", notes.Select(note => "- " + note));

        return text.Trim().Length == 0 ? lessons : text.TrimEnd() + "\n\n" + lessons;
    }
}
