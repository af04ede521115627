/*
 * Implements the media query interface and the three media command interfaces with no stored
 * state, so calls may come in any order. Look-ups by ID or relative path resolve to null. Owner
 * and folder listings resolve to an empty list. Every command method throws
 * InvalidOperationException carrying the one shared message.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The fallback when the host registers no media list. Reading returns an
/// empty list and look-ups find nothing, so every screen opens and reads as
/// blank rather than crashing on a service that was never registered.
/// Anything that would change or delete a row throws instead, so a host
/// ordering mistake fails where it happens.
/// </summary>
public sealed class UnconfiguredMediaItemStore : IMediaItemQueries, IMediaItemCommands, IMediaTakeCommands, IMediaStyleStampCommands
  {
  /// <summary>
  /// Every throwing member uses this text. Being a public const, its value is copied into any
  /// caller that references it, so callers can compare against the same string.
  /// </summary>
  public const string NotConfiguredMessage = "No media list is set up in this app.";

  /// <summary>
  /// Completes at once with null, whatever the ID, including Guid.Empty.
  /// </summary>
  public Task<MediaItem?> ByID (Guid id, CancellationToken token = default) =>
      Task.FromResult<MediaItem?>(null);

  public Task<MediaItem?> ByRelativePath (string relativePath, CancellationToken token = default) =>
      Task.FromResult<MediaItem?>(null);

  /// <summary>
  /// Array.Empty hands back a shared zero-length array, so callers see Count 0 rather than null and
  /// can enumerate it without a check.
  /// </summary>
  public Task<IReadOnlyList<MediaItem>> ForOwner (string ownerKind, Guid ownerID, CancellationToken token = default) =>
      Task.FromResult<IReadOnlyList<MediaItem>>(Array.Empty<MediaItem>());

  public Task<IReadOnlyList<MediaItem>> UnderFolder (string relativeFolder, CancellationToken token = default) =>
      Task.FromResult<IReadOnlyList<MediaItem>>(Array.Empty<MediaItem>());

  /// <summary>
  /// The throw is in an expression body that is not async, so it happens synchronously at the call,
  /// before any Task exists, rather than as a faulted task.
  /// </summary>
  public Task<MediaItem> Save (MediaItem item, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task Delete (Guid id, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task SetUsed (Guid mediaID, bool isUsed, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task SetCaption (Guid mediaID, string caption, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task SetTake (Guid mediaID, MediaTake take, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task SetTakeNote (Guid mediaID, string? whatWasWrong, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task SetStyleStamp (Guid mediaID, StyleStamp stamp, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task SetMadeWith (Guid mediaID, string? madeWith, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  /// <summary>
  /// Throws like the other commands instead of reporting zero folders changed.
  /// </summary>
  public Task<int> Rebase (string oldFolder, string newFolder, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task<MediaItem> RenameFile (Guid mediaID, string newRelativePath, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task<int> MoveReferences (Guid oldMediaID, Guid newMediaID, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);
  }
