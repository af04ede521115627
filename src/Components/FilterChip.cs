namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// One choice in a chip filter: the value itself, the
/// text to show it by and an optional reason shown on hover.
/// </summary>
public sealed record FilterChip<TValue>
  (
  TValue Value,
  string Label,
  string? Title = null
  );
