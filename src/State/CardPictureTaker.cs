namespace TELTATRO.VideoProducerContext.Blick.State;

using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;

/// <summary>
/// Gives a keyframe the card image it doesn't have: takes the clip's first frame and returns
/// its media row, and saves nothing. Who persists the keyframe is the caller's to say,
/// because it is the only thing that writes the storyboard.
/// <para>
/// A frame already taken whose row is listed and not missing is returned as it is,
/// without writing it again.
/// </para>
/// </summary>
public sealed class CardPictureTaker
{
	private IMediaItemQueries _mediaItems;
	private IMediaOverlayReconciler _reconciler;
	private IFirstFrameImageWriter _firstFrameWriter;
	private IErrorLogger _logger;

	public CardPictureTaker(IMediaItemQueries mediaItems, IMediaOverlayReconciler reconciler,
		IFirstFrameImageWriter firstFrameWriter, IErrorLogger logger)
	{
		_mediaItems = mediaItems;
		_reconciler = reconciler;
		_firstFrameWriter = firstFrameWriter;
		_logger = logger;
	}

	/// <summary>
	/// Takes the card image for <paramref name="keyframe"/> when the writer is available
	/// and the keyframe needs one.
	/// </summary>
	public async Task<MediaItem?> Take(Storyboard storyboard, Keyframe keyframe
		, IReadOnlyDictionary<Guid, MediaItem> mediaByID
	    , CancellationToken token = default)
	{
		// A null here means no frame. CardPictureRun then marks that keyframe and clip pair as
		// refused.
		if (!_firstFrameWriter.IsAvailable || !KeyframeCardPicture.NeedsFrame(keyframe, mediaByID))
		{
			return null;
		}
		var clip = KeyframeCardPicture.ClipOnDisk(keyframe, mediaByID);
		// The frame's path comes from the clip's path, so a frame taken earlier is found again by
		// path.
		var frameFile = FirstFrameFile.PathFor(clip.RelativePath);
		try
		{
			var frame = await _mediaItems.ByRelativePath(frameFile);
			// A listed row that is missing is written again, not reused.
			if (frame is not null && !frame.IsMissing)
			{
				return frame;
			}
			var frameFileEntry = await _firstFrameWriter.Write(clip.RelativePath, token);
			// A file with no row counts as a failure, so it is logged and null is returned.
			return await TakeLinker.RowFor(_mediaItems, _reconciler, storyboard, frameFileEntry.RelativePath)
				?? throw new InvalidOperationException(
					frameFileEntry.RelativePath + " is not in the media list.");
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			_logger.AddToErrorLog(exception,
				"Could not take the card picture for shot " + keyframe.ShotName() + ".");
			return null;
		}
	}
}
