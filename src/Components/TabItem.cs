using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// One tab of a tab bar: a key, the label to show, the content
/// shown while it is open and the one mark that may run alongside that
/// content.
/// </summary>
/// <param name="Key">Identifies the tab; keys must be distinct.</param>
/// <param name="Label">The label for the tab itself.</param>
/// <param name="Detail">The content of the tab page.</param>
/// <param name="Mark">The single mark that may run alongside this page.</param>
/// <param name="CanClose">True when the tab can be closed.</param>
public sealed record TabItem
  (
  string Key,
  string Label,
  RenderFragment? Detail = null,
  TabMark Mark = TabMark.None,
  bool CanClose = false
  );
