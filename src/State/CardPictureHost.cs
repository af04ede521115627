namespace TELTATRO.VideoProducerContext.Blick.State;

using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>
/// What a workspace gives its <c>CardPictureRun</c>: how it looks a media row up, how it
/// remembers one, and how it redraws the cards when a picture has been saved.
/// <para>
/// Delegates, not a dictionary or the component: the run outlives each render,
/// so it reads the current media list each time it asks.
/// </para>
/// </summary>
public sealed record CardPictureHost(
	Func<IReadOnlyDictionary<Guid, MediaItem>> Media,
	Func<Guid, Task<MediaItem?>> FindMedia,
	Action<MediaItem> Remember,
	Func<Task> Rerender);
