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
}
