using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

using Components = TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// What a storyboard workspace can read and where it can go: the storyboard,
/// its media, saving, and showing a tab, a shot, a shot's review, a character
/// or a location.
///
/// <para>
/// <see cref="StoryboardWorkspacePaths"/> is a positional record with no
/// defaults, so every member must be supplied where it is constructed.
/// </para>
/// </summary>
internal sealed record StoryboardWorkspacePaths(
    Func<Storyboard> Storyboard,
    Func<IReadOnlyDictionary<Guid, MediaItem>> MediaByID,
    Func<Keyframe, Task> UpdateKeyframe,
    Func<Action<Storyboard>, Task> ChangeAndSave,
    Func<string, Task> ShowTab,
    Func<bool> CanReveal,
    Func<string, Task> Reveal,
    Func<Task> ReloadMedia,
    Func<Task> ReadAgain,
    Func<Guid, ShotSection?, Components.ShotReturn, Task> ShowShot,
    Func<Guid, ShotSection, Components.ShotReturn, Task> ShowShotForReview,
    Func<Guid, Task> ShowCharacter,
    Func<Guid, Task> ShowLocation,
    Func<Components.ShotReturn> ReturnToShowingTab,
    Func<Task> WhenLoaded,
    Action ShowChat);
