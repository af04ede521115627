using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// Local state for an editable value that should not do something on
/// every keystroke but once, when editing is finished.
/// </summary>
public abstract class BlurCommitEditor : ComponentBase
  {
  /// <summary>Called after each character, for showing that the work is unsaved.</summary>
  [Parameter] public EventCallback OnChanged { get; set; }

  /// <summary>Called when the text should be taken to its record now.</summary>
  [Parameter] public EventCallback OnCommitNow { get; set; }

  /// <summary>True while the text on screen has not been taken back to its record.</summary>
  private bool _hasUncommittedText;

  /// <summary>Record a change, for the indicator only: saving has not begun.</summary>
  protected Task Edited () {
    // The flag is set before the callback runs, so a blur that arrives while OnChanged is still
    // running still finds the edit.
    _hasUncommittedText = true;
    return OnChanged.InvokeAsync();
    }

  /// <summary>Take the text to its record now.</summary>
  protected Task Commit () {
    // The flag is cleared before notifying, so a blur that arrives during the commit finds nothing
    // left and does not commit a second time.
    _hasUncommittedText = false;
    return OnCommitNow.InvokeAsync();
    }

  /// <summary>
  /// Commit when editing is finished and there is something to commit.
  /// Leaving with no change is not a save.
  /// </summary>
  protected Task Blur () =>
      _hasUncommittedText
          ? Commit()
          : Task.CompletedTask;
  }
