namespace TELTATRO.VideoProducerContext.Blick.State;

using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// Takes each keyframe's card image: <c>KeyframeCardPicture.NeedsFrame</c> is the decision,
/// <c>CardPictureTaker</c> takes the frame, and this run writes it into the storyboard.
/// <para>
/// <see cref="Request"/> coalesces: a request that lands while a pass is running is
/// remembered, not stacked. Each keyframe is looked up again before it is written,
/// because by then the editor may have changed it.
/// </para>
/// </summary>
public sealed class CardPictureRun : IDisposable
{
	private readonly Storyboard _storyboard;
	private readonly StoryboardSaveLoop _loop;
	private readonly CardPictureTaker _taker;
	private readonly CardPictureHost _host;
	private readonly IErrorLogger _logger;
	private readonly CancellationTokenSource _cancel = new();
	private readonly CancellationToken _token;
	/// <summary>
	/// These are keyframe and clip pairs the taker gave no frame for, and they are not tried again
	/// while this run lives. If a keyframe gets a different clip, it is tried again.
	/// </summary>
	private readonly HashSet<(Guid KeyframeID, Guid ClipID)> _refused = [];
	private bool _isTaking;
	private bool _isRunAgain;
	private bool _isDisposed;

	public CardPictureRun(Storyboard storyboard, StoryboardSaveLoop loop, CardPictureTaker taker,
		CardPictureHost host, IErrorLogger logger)
	{
		_storyboard = storyboard;
		_loop = loop;
		_taker = taker;
		_host = host;
		_logger = logger;
		_token = _cancel.Token;
	}

	public void Request()
	{
		if (_isDisposed)
		{
			return;
		}
		// Requests coalesce: one made during a pass only asks for one more pass.
		if (_isTaking)
		{
			_isRunAgain = true;
			return;
		}
		_ = Run();
	}

	private async Task Run()
	{
		_isTaking = true;
		try
		{
			// Makes Request return before any work starts, since its task is discarded.
			await Task.Yield();
			do
			{
				// Cleared before the pass, so a request made during the pass causes another pass.
				_isRunAgain = false;
				await TakeOnce();
			}
			while (_isRunAgain && !_isDisposed);
		}
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) { }
		catch (Exception exception)
		{
			_logger.AddToErrorLog(exception, "Could not take the storyboard's card pictures.");
		}
		finally
		{
			_isTaking = false;
		}
		// This handles a request that arrived after a pass ended with an exception.
		if (_isRunAgain && !_isDisposed)
		{
			Request();
		}
	}

	private async Task TakeOnce()
	{
		// The IDs are copied first because the keyframes can change across the awaits below.
		foreach (var keyframeID in _storyboard.Keyframes.Select(keyframe => keyframe._id).ToList())
		{
			_token.ThrowIfCancellationRequested();
			var keyframe = KeyframeNow(keyframeID);
			if (keyframe is null)
			{
				continue;
			}
			await RememberClipRow(keyframe);
			if (!KeyframeCardPicture.NeedsFrame(keyframe, _host.Media()))
			{
				continue;
			}
			if (keyframe.AssetMediaItemID is not { } clipID
				|| _refused.Contains((keyframeID, clipID)))
			{
				continue;
			}
			var frame = await _taker.Take(_storyboard, keyframe, _host.Media(), _token);
			if (_token.IsCancellationRequested)
			{
				return;
			}
			if (frame is null)
			{
				// A null from the taker is recorded so the pair isn't retried on every pass.
				_refused.Add((keyframeID, clipID));
				continue;
			}
			_host.Remember(frame);
			var current = KeyframeNow(keyframeID);
			// If the editor switched the clip during the take, the frame stays listed but is not
			// written.
			if (current is null || current.AssetMediaItemID != clipID)
			{
				continue;
			}
			var updated = current.Copy();
			updated.CardImageMediaItemID = frame._id;
			try
			{
				await _loop.WriteKeyframe(updated);
			}
			catch (Exception)
			{
				// A failed write is not recorded as refused, so the next pass tries this keyframe
				// again.
				continue;
			}
			await _host.Rerender();
		}
	}

	private Keyframe? KeyframeNow(Guid keyframeID)
		=> _storyboard.Keyframes.FirstOrDefault(keyframe => keyframe._id == keyframeID);

	/// <summary>
	/// Puts the clip's own row in the media list when it isn't there,
	/// so the decision and the taker can see it.
	/// </summary>
	private async Task RememberClipRow(Keyframe keyframe)
	{
		if (keyframe.AssetMediaItemID is not { } clipID || _host.Media().ContainsKey(clipID))
		{
			return;
		}
		var row = await _host.FindMedia(clipID);
		if (row is not null && !_token.IsCancellationRequested)
		{
			_host.Remember(row);
		}
	}

	public void Dispose()
	{
		if (_isDisposed)
		{
			return;
		}
		_isDisposed = true;
		_cancel.Cancel();
		_cancel.Dispose();
	}
}
