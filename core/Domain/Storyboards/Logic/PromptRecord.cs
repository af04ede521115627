using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The record a prompt is for, by kind and ID, with the name it is called by.</summary>
public sealed record PromptRecord(PromptRecordKind Kind, Guid RecordID, string Name);

/// <summary>The kinds of record a prompt can be for.</summary>
public enum PromptRecordKind
{
    Keyframe,
}

/// <summary>The records prompts are for.</summary>
public static class PromptRecords
{
    /// <summary>The record for a shot's prompts, called "shot" and its number.</summary>
    public static PromptRecord Shot(Keyframe shot) =>
        new(PromptRecordKind.Keyframe, shot._id, "shot " + shot.ShotName());
}
