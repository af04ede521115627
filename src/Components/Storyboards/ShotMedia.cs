using System;
using System.Collections.Generic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The media a shot shows, resolved together: the media map by ID plus the shot's image,
/// end image and asset.
/// </summary>
public sealed record ShotMedia(
    IReadOnlyDictionary<Guid, MediaItem> MediaByID,
    MediaItem? Image,
    MediaItem? EndImage,
    MediaItem? Asset);
