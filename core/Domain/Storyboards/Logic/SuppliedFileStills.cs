using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A take to record on a media row: the row, and the take it is to hold.</summary>
/// <param name="MediaItemID">The row.</param>
/// <param name="Take">The take the row is to hold.</param>
public sealed record SuppliedStillTake(Guid MediaItemID, MediaTake Take);

/// <summary>What moving supplied stills to their shots' files changes: the shots, and the takes of the moved pictures.</summary>
/// <param name="Cards">Copies of the shots to save, each with its picture as its file and no start image.</param>
/// <param name="Takes">The takes the moved pictures are to hold, as their shot's file.</param>
public sealed record SuppliedStillMovePlan(IReadOnlyList<Keyframe> Cards, IReadOnlyList<SuppliedStillTake> Takes);

/// <summary>
/// Supplied-file shots whose picture was attached as a start image: a supplied shot's picture is
/// its file, so such a still is moved to the shot's file, and its take with it.
/// </summary>
public static class SuppliedFileStills
{
    /// <summary>
    /// Whether the shot is a supplied-file shot holding its picture as a start image: its start
    /// image is on disk and it has no file of its own.
    /// </summary>
    public static bool IsAttachedAsStart(Keyframe card, IReadOnlyDictionary<Guid, MediaItem> mediaByID) =>
        KeyframeMakings.Of(card) == KeyframeMaking.Supplied
        && card.AssetMediaItemID is null
        && card.ImageMediaItemID is { } imageID
        && mediaByID.TryGetValue(imageID, out var image)
        && !image.IsMissing;

    /// <summary>
    /// The move of the named shots' stills to their files. Shots not on the storyboard, or not
    /// holding a supplied still, are left out. A picture that already records the shot's file as
    /// its take keeps it; any other gets the file's next take.
    /// </summary>
    public static SuppliedStillMovePlan MoveToLinkedFile(Storyboard storyboard, IEnumerable<Guid> cardIDs, IReadOnlyList<MediaItem> mediaItems)
    {
        var mediaByID = mediaItems.ToDictionary(item => item._id);
        var cards = new List<Keyframe>();
        var takes = new List<SuppliedStillTake>();

        foreach (var cardID in cardIDs.Distinct())
        {
            if (storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == cardID) is not { } card
                || !IsAttachedAsStart(card, mediaByID))
            {
                continue;
            }

            var still = mediaByID[card.ImageMediaItemID!.Value];
            var copy = card.Copy();
            copy.AssetMediaItemID = still._id;
            copy.ImageMediaItemID = null;
            cards.Add(copy);

            var target = FileOf(card);
            if (still.Take?.Target != target)
            {
                takes.Add(new SuppliedStillTake(still._id, TakeRecords.Linked(storyboard, target, mediaItems)));
            }
        }

        return new SuppliedStillMovePlan(cards, takes);
    }

    /// <summary>
    /// Takes left behind by an earlier move: a supplied shot's file whose take still names the
    /// shot's start image, each with the take it should hold as the shot's file.
    /// </summary>
    public static IReadOnlyList<SuppliedStillTake> StrandedTakes(Storyboard storyboard, IReadOnlyList<MediaItem> mediaItems)
    {
        var mediaByID = mediaItems.ToDictionary(item => item._id);

        return
        [
            .. storyboard.Keyframes
                .Where(card => KeyframeMakings.Of(card) == KeyframeMaking.Supplied)
                .Where(card => card.AssetMediaItemID is { } fileID
                    && mediaByID.TryGetValue(fileID, out var file)
                    && file.Take?.Target == new TakeTarget(TakeTargetKind.KeyframeImage, card._id))
                .Select(card => new SuppliedStillTake(card.AssetMediaItemID!.Value,
                    TakeRecords.Linked(storyboard, FileOf(card), mediaItems))),
        ];
    }

    /// <summary>The slot of the shot's file.</summary>
    private static TakeTarget FileOf(Keyframe card) => new(TakeTargetKind.KeyframeVideo, card._id);
}
