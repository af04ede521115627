using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The style files are recorded as made in.</summary>
public static class StyleStamps
{
    /// <summary>
    /// The stamp for a file made now: the base prompt's style and style reference, with the tool the
    /// file was already recorded as made with.
    /// </summary>
    public static StyleStamp For(MediaItem row, Storyboard storyboard) =>
        new(storyboard.BasePrompt.Style, storyboard.BasePrompt.StyleReferenceMediaItemID, row.StyleStamp?.MadeWith);

    /// <summary>
    /// Whether the file was made in a style the storyboard has since left: its stamp names another
    /// base prompt style or another style reference than the storyboard has now. A file with no
    /// stamp says nothing about its style, so it is not flagged.
    /// </summary>
    public static bool IsMadeWithEarlierStyle(MediaItem row, Storyboard storyboard) =>
        row.StyleStamp is { } stamp
        && (stamp.Style != storyboard.BasePrompt.Style
            || stamp.StyleReferenceMediaItemID != storyboard.BasePrompt.StyleReferenceMediaItemID);

    /// <summary>
    /// The image tools the images were recorded as made with, so the same tool is spelled the same
    /// way each time: trimmed, non-blank, each once whatever its letter case (the first spelling
    /// met wins), and alphabetical. Clips are left out, since their stamps name video tools.
    /// </summary>
    public static IReadOnlyList<string> ToolNames(IEnumerable<MediaItem> rows) =>
        rows.Where(row => row.Kind == FileKind.Image)
            .Select(row => (row.StyleStamp?.MadeWith ?? "").Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
