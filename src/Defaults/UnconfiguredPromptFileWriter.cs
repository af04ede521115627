using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The fallback when the host registers no prompt-file writer, so nothing can be
/// written and switching the provider says so rather than failing in another way.
/// </summary>
public sealed class UnconfiguredPromptFileWriter : IPromptFileWriter
  {
  public const string NotConfiguredMessage = "Prompt files cannot be written in this app.";

  /// <summary>
  /// Every argument is ignored, including overwrite; the call always throws before any task is
  /// returned.
  /// </summary>
  public Task<PromptFileResult> Write
    (
    Guid storyboardID,
    string fileName,
    string content,
    bool overwrite,
    CancellationToken token = default
    ) =>
      throw new InvalidOperationException(NotConfiguredMessage);
  }
