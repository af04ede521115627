using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// An image prompt ready to send to the agent: its text, the record it is for, the slot its result
/// fills where there is one, the name and take number the result is saved under, and the images to
/// send with it.
/// </summary>
public sealed record ImagePromptSend(
    string Prompt,
    PromptRecord Record,
    TakeTarget? Target,
    string SaveAs,
    int TakeNumber,
    IReadOnlyList<ImagePromptReference> References);
