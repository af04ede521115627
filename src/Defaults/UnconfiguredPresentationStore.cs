using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The fallback when the host registers no presentation store. Reading returns an
/// empty list and look-ups find nothing, so every screen opens and reads as blank
/// rather than crashing on a service that was never registered. Anything that would
/// change or delete a row throws instead, so a host ordering mistake fails where it
/// happens.
/// </summary>
public sealed class UnconfiguredPresentationStore : IPresentationQueries, IPresentationCommands
  {
  /// <summary>
  /// This message names the presentation store, so the error says which store was never set up.
  /// </summary>
  public const string NotConfiguredMessage = "No presentation store is set up in this app.";

  public Task<Presentation?> ByID (Guid id, CancellationToken token = default) =>
      Task.FromResult<Presentation?>(null);

  /// <summary>
  /// All and ByStatus return an empty array for every status, so a filtered list shows nothing
  /// instead of failing.
  /// </summary>
  public Task<IReadOnlyList<Presentation>> All (CancellationToken token = default) =>
      Task.FromResult<IReadOnlyList<Presentation>>(Array.Empty<Presentation>());

  public Task<IReadOnlyList<Presentation>> ByStatus (PresentationStatus status, CancellationToken token = default) =>
      Task.FromResult<IReadOnlyList<Presentation>>(Array.Empty<Presentation>());

  public Task<Presentation?> ByFolderName (string folderName, CancellationToken token = default) =>
      Task.FromResult<Presentation?>(null);

  /// <summary>
  /// The throw happens on the call itself, before any task is returned to the caller.
  /// </summary>
  public Task<Presentation> Save (Presentation presentation, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);

  public Task Delete (Guid id, CancellationToken token = default) =>
      throw new InvalidOperationException(NotConfiguredMessage);
  }
