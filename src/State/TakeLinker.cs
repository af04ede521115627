using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// Links a storyboard target to a media item: finds the expected result, links it, or
/// imports a file and links that.
/// </summary>
public sealed class TakeLinker
{
	/// <summary>
	/// Files under this folder count as present even when no media row points at them yet.
	/// </summary>
	private const string GeneratedFolder = "generated";

	private readonly IFileCommands _files;
	private readonly IFileQueries _fileQueries;
	private readonly IMediaItemQueries _mediaItems;
	private readonly IMediaTakeCommands _takes;
	private readonly IMediaStyleStampCommands _stamps;
	private readonly IErrorLogger _logger;
	private readonly IMediaOverlayReconciler _reconciler;
	private readonly StoryboardWorkspaceHandle _handle;

	/// <summary>
	/// Record the file this target is expected to produce, unless one is already expected,
	/// measured against the paths the project holds, and prune marks that no longer apply.
	/// </summary>
	public async Task Expect(TakeTarget target)
	{
		var storyboard = _handle.Storyboard;

		// An expected name that is already recorded and non-empty is kept, so repeated calls never
		// rename it. An empty name counts as none.
		if (storyboard is null || NextStepMarks.Find(storyboard, target)?.ExpectedFileName is { Length: > 0 })
		{
			return;
		}

		var mediaRows = _handle.MediaByID.Values.ToList();
		var exists = await ExistingPaths(storyboard);

		// Rows that record no take and are linked from no slot are dropped from the present set,
		// so their paths do not count as taken.
		exists.ExceptWith(UnclaimedPaths(storyboard, await RowsOf(storyboard)));

		// Expect and Prune run in one change, so a single save writes both.
		await _handle.ChangeAndSave(changed =>
		{
			NextStepMarks.Expect(changed, target, mediaRows, exists.Contains);
			NextStepMarks.Prune(changed);
		});
	}

	public TakeLinker(
		IFileCommands files,
		IFileQueries fileQueries,
		IMediaItemQueries mediaItems,
		IMediaTakeCommands takes,
		IMediaStyleStampCommands stamps,
		IMediaOverlayReconciler reconciler,
		StoryboardWorkspaceHandle handle,
		IErrorLogger logger)
	{
		_files = files;
		_fileQueries = fileQueries;
		_mediaItems = mediaItems;
		_takes = takes;
		_stamps = stamps;
		_reconciler = reconciler;
		_handle = handle;
		_logger = logger;
	}

	/// <summary>The copy of the file this target should be, if one is in the project.</summary>
	public MediaItem? Found(TakeTarget target)
	{
		var storyboard = _handle.Storyboard;

		return storyboard is null
			? null
			: ExpectedTakeFile.Match(storyboard, target, _handle.MediaByID.Values.ToList());
	}

	/// <summary>
	/// The rows to compare expectations against: everything filed under the storyboard's
	/// folder. A storyboard without a folder falls back to the whole pool.
	/// </summary>
	private async Task<IReadOnlyList<MediaItem>> RowsOf(Storyboard storyboard) =>
		string.IsNullOrWhiteSpace(storyboard.BinFolder)
			? [.. _handle.MediaByID.Values]
			: await _mediaItems.UnderFolder(storyboard.BinFolder!);

	// --- Link -------------------------------------------------------------------

	/// <summary>
	/// Point a card's image or asset at a row, record its take, and write the style an
	/// image was made in.
	/// </summary>
	public async Task Link(TakeTarget target, MediaItem row)
	{
		var storyboard = _handle.Storyboard ?? throw new InvalidOperationException("The storyboard is not open.");

		if (!TakeTargets.Exists(storyboard, target))
		{
			throw new InvalidOperationException("The record this result is for is no longer on the storyboard.");
		}

		// Only image slots are checked here. A video slot accepts a row of any kind.
		if (TakeFileNames.KindOf(target.Kind) == FileKind.Image && row.Kind is not FileKind.Image)
		{
			throw new InvalidOperationException("Only an image can be linked here.");
		}

		// A row that already records this target needs no new take.
		var take = row.Take?.Target == target
			? null
			: TakeRecords.Linked(storyboard, target, await RowsOf(storyboard));

		// Read before the slot is overwritten, so a failed take can restore it.
		var previousMediaID = TakeTargets.LinkedMediaID(storyboard, target);

		// Later reads use the handle's current storyboard, because the save may replace the one
		// read above.
		await WriteSlot(storyboard, target, row._id);

		// This re-reads the slot after saving, so a save that did not take hold fails here before
		// any take is written.
		if (TakeTargets.LinkedMediaID(_handle.Storyboard ?? storyboard, target) != row._id)
		{
			throw new InvalidOperationException("The link could not be saved.");
		}

		if (take is not null)
		{
			try
			{
				await _takes.SetTake(row._id, take);
			}
			catch
			{
				// This puts back what the slot held before, which may be no row at all, clearing
				// it.
				await WriteSlot(_handle.Storyboard ?? storyboard, target, previousMediaID);
				throw;
			}
		}

		// The stamp comes after the link and take. Its failure is only logged.
		if (TakeFileNames.KindOf(target.Kind) == FileKind.Image)
		{
			await Stamp(_stamps, _logger, row, _handle.Storyboard ?? storyboard);
		}

		// This reloads so the handle's media reflect the new take and stamp.
		await _handle.ReloadMedia();
	}

	/// <summary>
	/// Write the style the row was made in, only when it differs from what the row holds.
	/// A failure is logged and the link stands.
	/// </summary>
	public static async Task Stamp(
		IMediaStyleStampCommands stamps,
		IErrorLogger logger,
		MediaItem row,
		Storyboard storyboard)
	{
		var mark = StyleStamps.For(row, storyboard);

		if (mark == row.StyleStamp)
		{
			return;
		}

		try
		{
			await stamps.SetStyleStamp(row._id, mark);
		}
		catch (Exception exception)
		{
			logger.AddToErrorLog(exception, $"Could not record the style of {row.RelativePath}.");
		}
	}

	/// <summary>Save a stream as this target's file, then link the resulting media item.</summary>
	/// <param name="size">The stream's length in bytes, when it is known.</param>
	public async Task<MediaItem> Import(TakeTarget target, string fileName, Stream content, long? size)
	{
		var storyboard = _handle.Storyboard ?? throw new InvalidOperationException("The storyboard is not open.");
		// The extension includes its dot. A file name without one gets the target kind's default.
		var extension = Path.GetExtension(fileName);

		if (extension.Length == 0)
		{
			extension = TakeFileNames.DefaultExtension(target.Kind);
		}

		var asked = FileKindByExtension.Of(extension);

		// An image uploaded to a keyframe's video slot is accepted when the keyframe's
		// video is made from its image.
		var qualifies = asked is FileKind.Image
			&& target.Kind is TakeTargetKind.KeyframeVideo
			&& storyboard.Keyframes.FirstOrDefault(card => card._id == target.SubjectID) is { } card
			&& KeyframeMakings.Of(card) is KeyframeMaking.GeminiVideo;

		// The error names the kind the slot itself takes, even when the keyframe exception would
		// have allowed an image.
		if (asked != TakeFileNames.KindOf(target.Kind) && !qualifies)
		{
			throw new InvalidOperationException(
				TakeFileNames.KindOf(target.Kind) is FileKind.Video
					? "Only a video can be saved here."
					: "Only an image can be saved here.");
		}

		// Named before anything is stored, so a missing record leaves no file behind.
		var name = ExpectedTakeFile.Name(storyboard, target, await RowsOf(storyboard), (await ExistingPaths(storyboard)).Contains)
			?? throw new InvalidOperationException("The record this result is for is no longer on the storyboard.");
		// The name is split at its last '/'. For "a/b/c.png" the folder is "a/b" and the stem is
		// "c".
		var slash = name.LastIndexOf('/');
		var folder = TakeFileNames.StorePath(storyboard, name[..slash]);
		var stem = Path.GetFileNameWithoutExtension(name[(slash + 1)..]);

		await _files.EnsureFolder(folder);

		// The uploaded file keeps its own extension, lower-cased: ".PNG" is stored as ".png".
		var transferred = await _files.Upload(
			new FileUpload(folder, stem + extension.ToLowerInvariant(), content, size));

		var row = await RowFor(transferred.RelativePath)
			?? throw new InvalidOperationException(
				"That file is not in the media list yet. Refresh the media pool and link it from there.");

		await Link(target, row);

		return row;
	}

	/// <summary>
	/// The project's row for a file, reconciling the storyboard's media once when the row
	/// is not there yet.
	/// </summary>
	public Task<MediaItem?> RowFor(string relativePath)
	{
		var storyboard = _handle.Storyboard ?? throw new InvalidOperationException("The storyboard is not open.");

		return RowFor(_mediaItems, _reconciler, storyboard, relativePath);
	}

	public static async Task<MediaItem?> RowFor(
		IMediaItemQueries mediaItems,
		IMediaOverlayReconciler reconciler,
		Storyboard storyboard,
		string relativePath)
	{
		// There is at most one reconcile and one retry. It returns null when the row is still
		// absent.
		if (await mediaItems.ByRelativePath(relativePath) is { } row)
		{
			return row;
		}

		// A new file has no row until the storyboard's media are reconciled.
		await reconciler.Reconcile("Storyboard", storyboard._id, storyboard.BinFolder);
		return await mediaItems.ByRelativePath(relativePath);
	}

	private async Task<HashSet<string>> ExistingPaths(Storyboard storyboard)
	{
		// Paths that differ only in case count as the same file.
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var entry in await _fileQueries.ListRecursive(TakeFileNames.StorePath(storyboard, GeneratedFolder)))
		{
			paths.Add(entry.RelativePath);
		}

		foreach (var row in _handle.MediaByID.Values)
		{
			// A row whose file is missing does not count as present.
			if (!row.IsMissing)
			{
				paths.Add(row.RelativePath);
			}
		}

		return paths;
	}

	/// <summary>
	/// The paths of rows that neither record a take nor are linked from any of this
	/// storyboard's slots.
	/// </summary>
	private static HashSet<string> UnclaimedPaths(
		Storyboard storyboard,
		IEnumerable<MediaItem> rows)
	{
		var linked = TakeTargets.LinkedAnywhere(storyboard);

		return rows
			.Where(row => row.Take is null && !linked.Contains(row._id))
			.Select(row => row.RelativePath)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A null mediaID clears the slot. Keyframe slots are saved through UpdateKeyframe, and every
	/// other kind through TakeTargets.SetLinked.
	/// </summary>
	private Task WriteSlot(Storyboard storyboard, TakeTarget target, Guid? mediaID)
	{
		switch (target.Kind)
		{
			case TakeTargetKind.KeyframeImage or TakeTargetKind.KeyframeVideo:
				// First throws when the keyframe is gone. The copy is edited so the open
				// storyboard's card changes only through the save.
				var card = storyboard.Keyframes.First(card => card._id == target.SubjectID).Copy();

				if (target.Kind is TakeTargetKind.KeyframeImage)
				{
					card.ImageMediaItemID = mediaID;
					// A linked start image is stamped on the copy, so the same save keeps it.
					if (mediaID is { } linkedID)
					{
						PictureStamps.StampLinked(PictureStamps.Of(card), linkedID);
					}
				}
				else
				{
					card.AssetMediaItemID = mediaID;
				}

				return _handle.UpdateKeyframe(card);

			default:
				return _handle.ChangeAndSave(changed => TakeTargets.SetLinked(changed, target, mediaID));
		}
	}
}
