namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>How wide a modal window opens: the standard card, wide for long prompts, or the full window.</summary>
public enum ModalSize
{
    Standard,
    Wide,
    Full,
}
