using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// A Keyframe's copyable story fields — narration, cues, why, story line, overlay and
/// captions — snapshot in with <see cref="Of"/> and written back with <see cref="ApplyTo"/>.
/// </summary>
public sealed record StoryFields(
    string? Narration,
    string? CueIn,
    string? CueOut,
    string? Why,
    StoryLine? StoryLine,
    string? Overlay,
    string? Captions)
{
    /// <summary>
    /// Text fields start as empty strings rather than null, while StoryLine stays null.
    /// </summary>
    public static StoryFields Empty { get; } = new("", "", "", "", null, "", "");

    public static StoryFields Of(Keyframe keyframe) => new(
        keyframe.Narration, keyframe.CueIn, keyframe.CueOut, keyframe.Why, keyframe.StoryLine, keyframe.Overlay, keyframe.Captions);

    /// <summary>
    /// Overwrites all seven fields, nulls included, so a null here clears the keyframe's value and
    /// applying Empty blanks its story text.
    /// </summary>
    public void ApplyTo(Keyframe keyframe)
    {
        keyframe.Narration = Narration;
        keyframe.CueIn = CueIn;
        keyframe.CueOut = CueOut;
        keyframe.Why = Why;
        keyframe.StoryLine = StoryLine;
        keyframe.Overlay = Overlay;
        keyframe.Captions = Captions;
    }
}
