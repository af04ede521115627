/*
 * Handles picking a picture for one slot of a storyboard. Open records the target slot and the
 * opener, and ImagePicked consumes that target, filters the first file by kind and resolves it to
 * a media row. AssignImage then writes the link through the attached save loop. A video dropped on
 * a keyframe's start image, when the first-frame writer is available, waits in FrameAsk until
 * UseFirstFrame or CancelFirstFrame settles it. Attach must come before picks, and results reach
 * the UI only through the CalloutChanged, Announced, ItemUsed and Stamped events.
 */
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// Holds at most one pending pick: Target and FrameAsk are single slots, so a later Open or video
/// pick replaces the earlier one.
/// </summary>
public sealed class MediaPickFlow
{
	private readonly IMediaItemQueries _mediaItems;
	private readonly IMediaStyleStampCommands _stamps;
	private readonly IMediaOverlayReconciler _reconciler;
	private readonly IFirstFrameImageWriter _firstFrameWriter;
	private readonly IErrorLogger _logger;
	private readonly CurrentCardTracker _currentCards;
	public MediaPickFlow(IMediaItemQueries mediaItems, IMediaStyleStampCommands stamps, IMediaOverlayReconciler reconciler, IFirstFrameImageWriter firstFrameWriter, IErrorLogger logger, CurrentCardTracker currentCards)
	{
		_mediaItems = mediaItems;
		_stamps = stamps;
		_reconciler = reconciler;
		_firstFrameWriter = firstFrameWriter;
		_logger = logger;
		_currentCards = currentCards;
	}
	/// <summary>
	/// These are null until Attach and again after Detach; AssignImage and StampComposedResult
	/// return early while they are null, and LinkAndSave is only reached after AssignImage's check.
	/// </summary>
	private Storyboard? _storyboard;
	private StoryboardSaveLoop? _loop;
	/// <summary>
	/// A null argument clears the callout; a string shows a hint or an error.
	/// </summary>
	public event Action<string?>? CalloutChanged;
	public event Action<string>? Announced;
	public event Action<MediaItem>? ItemUsed;
	/// <summary>
	/// Awaited after each composed-result stamp, so listeners finish before AssignImage continues.
	/// </summary>
	public event Func<Task>? Stamped;
	public ImageTarget? Target { get; private set; }
	public string? OpenerID { get; private set; }
	/// <summary>
	/// Only a keyframe's start-image slot takes a video's first frame, and only while the writer
	/// reports it is available; end images and every other target need an image.
	/// </summary>
	public bool AllowsVideoFrames => Target?.Kind == DragDropKind.SetKeyframeImage && _firstFrameWriter.IsAvailable;
	/// <summary>
	/// For example, a SetKeyframeEndImage target makes AllowsVideoFrames false and yields
	/// "Keyframes take images"; a null target falls through to the reference-image text.
	/// </summary>
	public string NonImageReason => Target?.Kind is DragDropKind.SetKeyframeImage or DragDropKind.SetKeyframeEndImage ? AllowsVideoFrames ? "Keyframes take images, or the first frame of a video" : "Keyframes take images" : "Reference images must be images";

	public void Attach(Storyboard storyboard, StoryboardSaveLoop loop) { _storyboard = storyboard; _loop = loop; }
	/// <summary>
	/// Clears Target but leaves OpenerID and FrameAsk as they were.
	/// </summary>
	public void Detach() { _storyboard = null; _loop = null; Target = null; }

	public void Open(ImageTarget target, string openerID) { Target = target; OpenerID = openerID; }

	/// <summary>
	/// Returns the id recorded by Open, or null if none, and clears both values.
	/// </summary>
	public string? Cancel() { string? opener = OpenerID; Target = null; OpenerID = null; return opener; }

	public async Task ImagePicked(IReadOnlyList<FileEntry> files)
	{
		// Target is cleared before any check, so a pick is consumed once even when it is ignored
		// or fails; a second ImagePicked without a new Open returns at once.
		var target = Target;
		Target = null;
		if (target is null || _storyboard is null || files.Count == 0)
			return;
		// Only the first file of a multi-file selection is used.
		var file = files[0];
		if (file.Kind == FileKind.Video && target.Kind == DragDropKind.SetKeyframeImage && _firstFrameWriter.IsAvailable)
		{
			// The video is parked rather than rejected; because Target is already null, FrameAsk
			// carries the target until UseFirstFrame runs.
			FrameAsk = (target, file);
			return;
		}
		// Reached by any non-image file, including videos on end-image or non-keyframe targets and
		// videos when the writer is unavailable.
		if (file.Kind != FileKind.Image)
		{
			CalloutChanged?.Invoke($"{(target.Kind is DragDropKind.SetKeyframeImage or DragDropKind.SetKeyframeEndImage ? "Keyframes take images" : "Reference images must be images")}.");
			return;
		}
		// Errors from resolving or assigning are logged and shown rather than rethrown; keyframe
		// save failures are already caught inside AssignImage.
		try
		{
			var item = await PickedItem(file);
			if (item is not null)
				await AssignImage(target, item);
		}
		catch (Exception ex)
		{
			_logger.AddToErrorLog(ex, "Could not set a picked image.");
			CalloutChanged?.Invoke($"Could not set the image: {ex.Message}");
		}
	}

	public async Task<MediaItem?> PickedItem(FileEntry file)
	{
		// The file is matched to a media row by its relative path; a null result is reported here,
		// so callers only need to skip on null.
		var item = await TakeLinker.RowFor(_mediaItems, _reconciler, _storyboard!, file.RelativePath);
		if (item is null)
			CalloutChanged?.Invoke("That file is not in the media list yet. Refresh the media pool and pick it again.");
		return item;
	}

	public async Task AssignImage(ImageTarget target, MediaItem item)
	{
		if (_storyboard is null || _loop is null)
			return;
		// Raised before the target lookup, so it fires even when no record has the target id.
		ItemUsed?.Invoke(item);
		switch (target.Kind)
		{
			case DragDropKind.SetKeyframeImage:
				if (_storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == target.TargetID) is not { } keyframe)
					return;
				// The keyframe is copied and written through WriteKeyframe rather than changed in
				// place. If the save fails, the callout shows the error and nothing is announced
				// or stamped on the image's row.
				var updated = keyframe.Copy();
				updated.ImageMediaItemID = item._id;
				// Stamps go onto the copy's pictures before the write, so the link and its stamps
				// are saved together.
				PictureStamps.StampLinked(PictureStamps.Of(updated), item._id);
				CalloutChanged?.Invoke(null);
				try
				{
					await _loop.WriteKeyframe(updated);
				}
				catch (Exception ex)
				{
					CalloutChanged?.Invoke($"Could not save the keyframe: {ex.Message}");
					return;
				}
				Announced?.Invoke($"Image set on keyframe {keyframe.Sequence}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetKeyframeEndImage:
				if (_storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == target.TargetID) is not { } endKeyframe)
					return;
				// Unlike the start image, the end image gets neither picture stamps nor a
				// composed-result stamp.
				var endUpdated = endKeyframe.Copy();
				endUpdated.EndImageMediaItemID = item._id;
				CalloutChanged?.Invoke(null);
				try
				{
					await _loop.WriteKeyframe(endUpdated);
				}
				catch (Exception ex)
				{
					CalloutChanged?.Invoke($"Could not save the keyframe: {ex.Message}");
					return;
				}
				Announced?.Invoke($"End image set on keyframe {endKeyframe.Sequence}.");
				break;
			case DragDropKind.SetCharacterImage:
				if (_storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == target.TargetID) is not { } sheet)
					return;
				// The assignment runs inside the save's change callback, so it is part of the same
				// save as the stamps; the sheet then becomes the current character card.
				await LinkAndSave(() => sheet.ReferenceMediaItemID = item._id, item);
				_currentCards.CurrentCharacterID = sheet._id;
				Announced?.Invoke($"3-panel sheet set for {NameOr(sheet.Name, "the unnamed character")}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetCharacterStarter:
				if (_storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == target.TargetID) is not { } starterOwner)
					return;
				// The starter goes through SheetSourceChoice.SetStarter instead of LinkAndSave, so
				// no picture stamps or composed-result stamp follow.
				await _loop.ChangeAndSave(_ => SheetSourceChoice.SetStarter(starterOwner, item._id));
				_currentCards.CurrentCharacterID = starterOwner._id;
				Announced?.Invoke($"Starter image set for {NameOr(starterOwner.Name, "the unnamed character")}.");
				break;
			case DragDropKind.SetVariantImage:
				// Variants live inside sheets, so the owning sheet is found first; the First call
				// then searches only a sheet already known to hold that id.
				var ownerOfVariant = _storyboard.CharacterSheets.FirstOrDefault(candidate => candidate.Variants.Any(variant => variant._id == target.TargetID));
				var variant = ownerOfVariant?.Variants.First(candidate => candidate._id == target.TargetID);
				if (ownerOfVariant is null || variant is null)
					return;
				await LinkAndSave(() => variant.MediaItemID = item._id, item);
				_currentCards.CurrentCharacterID = ownerOfVariant._id;
				Announced?.Invoke($"Image set for the {NameOr(variant.Outfit, "unnamed")} outfit of {NameOr(ownerOfVariant.Name, "the unnamed character")}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetLocationImage:
				if (_storyboard.Locations.FirstOrDefault(candidate => candidate._id == target.TargetID) is not { } location)
					return;
				await LinkAndSave(() => location.ReferenceMediaItemID = item._id, item);
				_currentCards.CurrentLocationID = location._id;
				Announced?.Invoke($"Reference image set for {NameOr(location.Name, "the unnamed location")}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetLocationViewImage:
				var ownerOfView = _storyboard.Locations.FirstOrDefault(candidate => candidate.Views.Any(view => view._id == target.TargetID));
				var locationView = ownerOfView?.Views.First(candidate => candidate._id == target.TargetID);
				if (ownerOfView is null || locationView is null)
					return;
				await LinkAndSave(() => locationView.MediaItemID = item._id, item);
				_currentCards.CurrentLocationID = ownerOfView._id;
				_currentCards.CurrentLocationViewID = locationView._id;
				Announced?.Invoke($"Image set for the {NameOr(locationView.Name, "unnamed")} view of {NameOr(ownerOfView.Name, "the unnamed location")}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetPropImage:
				if (_storyboard.Props.FirstOrDefault(candidate => candidate._id == target.TargetID) is not { } prop)
					return;
				await LinkAndSave(() => prop.ReferenceMediaItemID = item._id, item);
				_currentCards.CurrentPropID = prop._id;
				Announced?.Invoke($"Reference image set for {NameOr(prop.Name, "the unnamed prop")}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetPropStateImage:
				// Prop states are found through TakeTargets, owner and state separately, and both
				// must exist before anything changes.
				var owner = TakeTargets.OwnerOfState(_storyboard, target.TargetID);
				var state = TakeTargets.FindState(_storyboard, target.TargetID);
				if (owner is null || state is null)
					return;
				await LinkAndSave(() => state.MediaItemID = item._id, item);
				_currentCards.CurrentPropID = owner._id;
				_currentCards.CurrentPropStateID = state._id;
				Announced?.Invoke($"Image set for the {NameOr(state.Name, "unnamed")} state of {NameOr(owner.Name, "the unnamed prop")}.");
				await StampComposedResult(item);
				break;
			case DragDropKind.SetStyleReference:
				var basePrompt = _storyboard.BasePrompt;
				// Only the style reference id changes in this save; no stamps are applied for this
				// target.
				await _loop.ChangeAndSave(_ => basePrompt.StyleReferenceMediaItemID = item._id);
				Announced?.Invoke("Style reference set.");
				break;
		}
	}

	/// <summary>
	/// Links the picture and stamps the records it is now linked from in one save, so the texts
	/// it was made from are kept even if nothing else is saved afterwards.
	/// </summary>
	private Task LinkAndSave(Action link, MediaItem item) =>
		_loop!.ChangeAndSave(changed =>
		{
			link();
			// Stamping inside the same callback ties the stamps to the link; if ChangeAndSave
			// throws, the exception propagates out of AssignImage.
			PictureStamps.StampLinked(changed, item._id);
		});

	private async Task StampComposedResult(MediaItem item)
    {
        if (_storyboard is null)
            return;
		// The Stamped listeners run only after TakeLinker.Stamp has completed for this item.
		await TakeLinker.Stamp(_stamps, _logger, item, _storyboard);
        if (Stamped is not null)
            await Stamped();
    }

	/// <summary>
	/// Holds the target and the video between ImagePicked and UseFirstFrame or CancelFirstFrame.
	/// </summary>
	public (ImageTarget Target, FileEntry File)? FrameAsk { get; private set; }

	public async Task UseFirstFrame()
	{
		if (FrameAsk is not { } ask)
			return;
		try
		{
			// The writer produces a new file entry from the video's path, which then goes through
			// PickedItem like a picked image, so it must also have a media row or the callout asks
			// for a refresh.
			var entry = await _firstFrameWriter.Write(ask.File.RelativePath);
			var item = await PickedItem(entry);
			if (item is not null)
				await AssignImage(ask.Target, item);
		}
		catch (Exception ex)
		{
			_logger.AddToErrorLog(ex, "Could not take the first frame of a video.");
			CalloutChanged?.Invoke($"Could not take the first frame of {ask.File.Name}. Windows could not read this video.");
		}
		finally
		{
			// Cleared on success, on failure and when no row was found, so each ask is used at
			// most once.
			FrameAsk = null;
		}
	}

	public void CancelFirstFrame() => FrameAsk = null;

	/// <summary>
	/// For example, "  Hero  " becomes "Hero", while null or "   " with "the unnamed prop" returns
	/// the fallback.
	/// </summary>
	public static string NameOr(string? name, string fallback) => string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
}
