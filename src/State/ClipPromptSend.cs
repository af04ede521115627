using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// A clip prompt ready to send to the agent: the prompt with its sound wording out, where the clip
/// is saved, the frames it starts and ends on, and how it is to be made.
/// </summary>
/// <param name="Prompt">The prompt, without its sound wording.</param>
/// <param name="Record">The record the prompt is for.</param>
/// <param name="Target">The slot the clip fills.</param>
/// <param name="SaveAs">The name, relative to the bin folder, the clip is saved under.</param>
/// <param name="TakeNumber">The take number the clip is recorded with.</param>
/// <param name="StartFrame">The start image, when it is on disk.</param>
/// <param name="EndFrame">The end image, when there is one on disk.</param>
/// <param name="References">The other images sent with the prompt.</param>
/// <param name="Seconds">How long the clip is asked to be, headroom included.</param>
/// <param name="MadeWith">The video tool to make it with.</param>
/// <param name="Quality">Whether it is made as a draft or at full quality.</param>
/// <param name="WithAudio">Whether it is made with sound.</param>
/// <param name="AspectRatio">The picture's shape, such as "16:9".</param>
/// <param name="Upgrade">The draft this makes full, when it does.</param>
/// <param name="MissingFrames">The frames the shot names whose files are not on disk.</param>
/// <param name="MaxDrafts">How many drafts automatic mode may make, when it caps them.</param>
/// <param name="FurtherTakes">The names held for the run's other takes, when it makes more than one.</param>
/// <param name="SoundRemoved">The sounds taken out of the prompt, earlier and now.</param>
/// <param name="Captions">The captions shown over the shot.</param>
/// <param name="TakesPerDraft">How many takes of each draft are made at once.</param>
public sealed record ClipPromptSend(
    string Prompt,
    PromptRecord Record,
    TakeTarget Target,
    string SaveAs,
    int TakeNumber,
    ImagePromptReference? StartFrame,
    ImagePromptReference? EndFrame,
    IReadOnlyList<ImagePromptReference> References,
    double Seconds,
    string MadeWith,
    ClipQuality Quality,
    bool WithAudio,
    string AspectRatio,
    DraftUpgrade? Upgrade,
    IReadOnlyList<MissingFrame> MissingFrames,
    int? MaxDrafts,
    IReadOnlyList<ReservedTake>? FurtherTakes,
    IReadOnlyList<string> SoundRemoved,
    IReadOnlyList<string> Captions,
    int TakesPerDraft);

/// <summary>
/// The draft a clip send makes full: the generation task it builds on, and whether that task is too
/// old to build on, so the shot is rendered again instead.
/// </summary>
public sealed record DraftUpgrade(string GenerationTaskID, bool IsPastWindow);

/// <summary>A frame the shot names whose file is not on disk: which one ("Start" or "End"), and the file it wanted.</summary>
public sealed record MissingFrame(string Slot, string FileName);
