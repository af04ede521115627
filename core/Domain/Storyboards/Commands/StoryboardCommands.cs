using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;

/// <summary>Changes storyboards and their keyframes.</summary>
public interface IStoryboardCommands
{
    /// <summary>
    /// Saves the whole storyboard and answers it as stored, with its new stamps and versions.
    /// Throws <see cref="StoryboardChangedException"/> when it was saved elsewhere since its version was read.
    /// </summary>
    Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default);

    /// <summary>Saves one keyframe, adding it to its storyboard when it is new.</summary>
    Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default);

    /// <summary>Puts a keyframe at a new place in its storyboard's order.</summary>
    Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default);

    /// <summary>Deletes a storyboard and its keyframes.</summary>
    Task Delete(Guid id, CancellationToken token = default);
}

/// <summary>A save refused because the storyboard was saved elsewhere since the version it was sent with.</summary>
public sealed class StoryboardChangedException : Exception
{
    /// <summary>A refusal with the message that says why.</summary>
    public StoryboardChangedException()
        : base("The storyboard was changed somewhere else since it was read.")
    {
    }
}
