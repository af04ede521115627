using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The takes files are recorded as.</summary>
public static class TakeRecords
{
    /// <summary>
    /// The take a file linked to the target by hand records: the target's next number, with no note
    /// and no known time of making.
    /// </summary>
    public static MediaTake Linked(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows) =>
        new(target, ExpectedTakeFile.NextNumber(target, rows), null, null);
}
