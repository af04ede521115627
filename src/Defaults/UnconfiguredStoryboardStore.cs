using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The fallback when the host registers no storyboard store. Reading returns an empty
/// list and look-ups find nothing, so every screen opens and reads as blank rather than
/// crashing on a service that was never registered. Anything that would change or
/// delete a row throws instead, so a host ordering mistake fails where it happens.
/// </summary>
public sealed class UnconfiguredStoryboardStore : IStoryboardQueries, IStoryboardCommands
  {
  public const string NotConfiguredMessage = "No storyboard store is set up in this app.";

  /// <summary>
  /// Reads answer as if the store were empty: null for single look-ups and an empty array for All.
  /// </summary>
  public Task<Storyboard?> ByID (Guid id, CancellationToken token = default) =>
      Task.FromResult<Storyboard?>(null);

  public Task<IReadOnlyList<Storyboard>> All (CancellationToken token = default) =>
      Task.FromResult<IReadOnlyList<Storyboard>>(Array.Empty<Storyboard>());

  public Task<Storyboard?> ByBinFolder (string binFolder, CancellationToken token = default) =>
      Task.FromResult<Storyboard?>(null);

  public Task<Storyboard> Save (Storyboard storyboard, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  /// <summary>
  /// Keyframe writes throw as well, so a keyframe can be neither saved nor moved without a
  /// storyboard store.
  /// </summary>
  public Task<Keyframe> SaveKeyframe (Keyframe keyframe, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  /// <summary>
  /// newIndex is never checked, because the throw comes first whatever index is passed.
  /// </summary>
  public Task MoveKeyframe (Guid keyframeID, int newIndex, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task Delete (Guid id, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);
  }
