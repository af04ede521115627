using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Why a shot's card cannot show a picture it holds.</summary>
public enum ShotPictureProblemKind
{
    /// <summary>A supplied-file shot holds its picture as a start image, where it needs it as its file.</summary>
    AttachedAsStart,

    /// <summary>The same problem, as the move that mends it names it: a supplied still.</summary>
    SuppliedStill = AttachedAsStart,

    /// <summary>The picture's file is no longer where the media list has it.</summary>
    Missing,
}

/// <summary>One picture a shot holds but its card cannot show, and the files that could take its place.</summary>
/// <param name="Card">The shot.</param>
/// <param name="Kind">What is wrong.</param>
/// <param name="Picture">The picture's row.</param>
/// <param name="Matches">For a missing file, the files on disk of the same name and kind; empty otherwise.</param>
public sealed record ShotPictureProblem(Keyframe Card, ShotPictureProblemKind Kind, MediaItem Picture, IReadOnlyList<MediaItem> Matches);

/// <summary>The pictures of a storyboard's shots that their cards cannot show.</summary>
public static class ShotPictureProblems
{
    /// <summary>
    /// Every such picture, shot by shot in board order: a supplied still held as a start image,
    /// then each of the start image, end image and file whose file has gone from disk.
    /// </summary>
    public static IReadOnlyList<ShotPictureProblem> Of(Storyboard storyboard, IReadOnlyDictionary<Guid, MediaItem> mediaByID)
    {
        var problems = new List<ShotPictureProblem>();
        foreach (var card in storyboard.Keyframes.OrderBy(candidate => candidate.Sequence))
        {
            if (SuppliedFileStills.IsAttachedAsStart(card, mediaByID))
            {
                problems.Add(new ShotPictureProblem(card, ShotPictureProblemKind.AttachedAsStart, mediaByID[card.ImageMediaItemID!.Value], []));
            }

            foreach (var pictureID in new[] { card.ImageMediaItemID, card.EndImageMediaItemID, card.AssetMediaItemID })
            {
                if (pictureID is { } id && mediaByID.TryGetValue(id, out var picture) && picture.IsMissing)
                {
                    problems.Add(new ShotPictureProblem(card, ShotPictureProblemKind.Missing, picture, MatchesOf(picture, mediaByID.Values)));
                }
            }
        }

        return problems;
    }

    /// <summary>The files on disk with the missing file's name and kind, somewhere else.</summary>
    private static IReadOnlyList<MediaItem> MatchesOf(MediaItem missing, IEnumerable<MediaItem> media) =>
    [
        .. media.Where(item => !item.IsMissing
            && item._id != missing._id
            && item.Kind == missing.Kind
            && string.Equals(FileName(item.RelativePath), FileName(missing.RelativePath), StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>The last part of a '/'-separated path.</summary>
    private static string FileName(string relativePath) => relativePath[(relativePath.LastIndexOf('/') + 1)..];
}
