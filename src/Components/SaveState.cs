namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>What saving the open record is doing, or last did, as the save status shows it.</summary>
public enum SaveState
{
    /// <summary>Nothing has been saved or tried yet.</summary>
    None,

    /// <summary>Nothing to save: the status was reset, as when another storyboard opens.</summary>
    Idle,

    Saving,

    Saved,

    /// <summary>The last save failed; its changes are still to be saved.</summary>
    Error,
}
