using System;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The callback surface every sub-view of the shot editor threads through unchanged —
/// navigating between shots, drilling into a character/location/prompt, or revealing a
/// file.
/// </summary>
public sealed record ShotNavigation(
    EventCallback OnBack,
    EventCallback<Guid> OnPrevious,
    EventCallback<Guid> OnNext,
    EventCallback<Guid> OnGoToCharacter,
    EventCallback<Guid> OnGoToLocation,
    EventCallback OnGoToCharacters,
    EventCallback OnGoToLocations,
    EventCallback<string> OnReveal,
    EventCallback<Guid> OnGoToLocationView = default,
    EventCallback OnGoToBasePrompt = default,
    EventCallback OnGoToProps = default);
