namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>How a copy button is drawn: tiny by default, or standard, ghost or primary where copying is the task.</summary>
public enum CopyButtonStyle
{
    Tiny,
    Standard,
    Ghost,
    Primary,
}
