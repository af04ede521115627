using TELTATRO.VideoProducerContext.Blick.State;

namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// The host's image generator, behind the "Send to …" buttons: it takes a planned prompt and makes
/// the picture, saved under the name the plan reserved. Without one, prompts are only copied.
/// </summary>
public interface IImagePromptSender
{
    /// <summary>The generator's short name, as the buttons say it.</summary>
    string ShortName { get; }

    /// <summary>The generator's full name, for the error log.</summary>
    string AgentName { get; }

    /// <summary>Whether a send can go now.</summary>
    bool CanSend { get; }

    /// <summary>Raised when <see cref="CanSend"/> changes.</summary>
    event Action? CanSendChanged;

    Task Send(ImagePromptSend send);
}

/// <summary>An image generator that also makes clips from a shot's frames.</summary>
public interface IClipPromptSender
{
    /// <summary>Whether a clip can be sent now.</summary>
    bool CanSendClip { get; }

    /// <summary>Why clips cannot be sent now, where the generator says.</summary>
    string? ClipDisabledReason { get; }

    /// <summary>Raised when <see cref="CanSendClip"/> changes.</summary>
    event Action? CanSendClipChanged;

    Task Send(ClipPromptSend send);
}
