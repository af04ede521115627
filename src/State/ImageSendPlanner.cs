using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// The shared half of preparing any generation: the prompt, the record the take is reported
/// against, and the names those takes are saved under — reserved against the generated folder's
/// listing and the catalogue's rows. The section page's pictures and the storyboard's clip path
/// both go through this.
/// </summary>
public sealed class ImageSendPlanner
{
    /// <summary>
    /// Both dependencies come from the constructor and are never reassigned here.
    /// </summary>
    private IFileQueries fileQueries;
    private PromisedTakes promised;

    /// <summary>Where the storyboard's own generations are saved.</summary>
    private const string GeneratedFolder = "generated";

    public ImageSendPlanner(IFileQueries fileQueries, PromisedTakes promised)
    {
        this.fileQueries = fileQueries;
        this.promised = promised;
    }

    /// <summary>
    /// Plans a send for the record at <paramref name="target"/>, or for the shot piece
    /// <paramref name="piece"/> when there is no single record to point at, holding each taken
    /// name against what is <i>already</i> spent before the send.
    /// </summary>
    public async Task<ImagePromptSend> Plan(Storyboard storyboard, IReadOnlyCollection<MediaItem> rows,
        string prompt, PromptRecord record, TakeTarget? target, ShotPiece? piece,
        IReadOnlyList<ImagePromptReference> references)
    {
        // Spent names are gathered once per send. A name counts as free only when it is neither
        // listed nor catalogued and not promised by another pending send.
        var existingNames = await ExistingPaths(storyboard, rows);

        if (target is { } aimed)
        {
            // The chosen name is held by its store path, the same form the promise check sees. A
            // null reservation means the target is gone, and that is thrown.
            ReservedTake reserved = promised.Promise(
                isPromised => ExpectedTakeFile.Reserve(storyboard, aimed, rows,
                    path => existingNames.Contains(path) || isPromised(path)),
                // Promised by its store path.
                reserved => TakeFileNames.StorePath(storyboard, reserved.Name))
                ?? throw new InvalidOperationException(
                    "The record this image is for is no longer on the storyboard.");

            return new ImagePromptSend(prompt, record, aimed, reserved.Name, reserved.Number, references);
        }

        // When a target is given, it wins and the piece is ignored. Without a target, the piece is
        // required.
        ShotPiece taken = piece ??
                          throw new InvalidOperationException(
                              "A picture with no slot needs the shot piece it is for.");

        string saveAs = promised.Promise(
            isPromised => PieceFileNames.Expected(storyboard, taken.Shot, taken.Piece,
                path => existingNames.Contains(path) || isPromised(path)),
            chosen => TakeFileNames.StorePath(storyboard, chosen));

        // A piece send has no take target, so its take number is 0.
        return new ImagePromptSend(prompt, record, null, saveAs, 0, references);
    }

    /// <summary>Reserves <paramref name="count"/> further take names for <paramref name="target"/>.</summary>
    public async Task<IReadOnlyList<ReservedTake>> PlanFurtherTakes(Storyboard storyboard,
        IReadOnlyCollection<MediaItem> rows, TakeTarget target, int count)
    {
        // Names are listed once for the whole batch. Keeping the takes in this loop apart relies
        // on each earlier promise being reported by isPromised on the next pass.
        var existingNames = await ExistingPaths(storyboard, rows);

        var reserved = new List<ReservedTake>();

        // A count of zero or less returns an empty list, with no listing beyond the one above.
        for (var more = 0; more < count; more++)
        {
            ReservedTake take = promised.Promise(
                isPromised => ExpectedTakeFile.Reserve(storyboard, target, rows,
                    path => existingNames.Contains(path) || isPromised(path)),
                // Promised by its store path.
                reserved => TakeFileNames.StorePath(storyboard, reserved.Name))
                ?? throw new InvalidOperationException(
                    "The record this clip is for is no longer on the storyboard.");

            reserved.Add(take);
        }

        return reserved;
    }

    /// <summary>
    /// Which names the generated folder <i>and the catalogue</i> already spend.
    /// </summary>
    private async Task<HashSet<string>> ExistingPaths(Storyboard storyboard,
        IEnumerable<MediaItem> rows)
    {
        // Case is ignored, so "Shot.png" and "shot.png" count as the same spent name.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (FileEntry entry in await fileQueries.ListRecursive(
            TakeFileNames.StorePath(storyboard, GeneratedFolder)))
        {
            paths.Add(entry.RelativePath);
        }

        // Rows marked missing do not hold their names, so a file gone from disk frees its path for
        // reuse.
        foreach (MediaItem row in rows.Where(row => !row.IsMissing))
        {
            paths.Add(row.RelativePath);
        }

        return paths;
    }
}
