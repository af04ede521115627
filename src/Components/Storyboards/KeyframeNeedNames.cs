using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// What a shot's need is called: its plain words, and the text of its go-to
/// link. Static, so tests format through this class rather than scraping the
/// words out of the markup.
/// </summary>
public static class KeyframeNeedNames
{
    /// <summary>
    /// The need's words. A scene is named with its location when the
    /// location's name is known.
    /// </summary>
    public static string What(KeyframeRequirement requirement, string? locationName = null) => requirement.Kind switch
    {
        KeyframeRequirementKind.Character => "A character",
        KeyframeRequirementKind.Sheet => "3-panel sheet for " + requirement.SubjectName,
        KeyframeRequirementKind.Reference => "Reference image for " + requirement.SubjectName,
        KeyframeRequirementKind.Scene => ViewSubject(requirement, locationName) + " image",
        KeyframeRequirementKind.Location => "A location",
        KeyframeRequirementKind.StartPrompt => "Start image prompt",
        KeyframeRequirementKind.StartImage => "Start image",
        KeyframeRequirementKind.VideoPrompt => "Video prompt",
        KeyframeRequirementKind.Video => "Clip",
        KeyframeRequirementKind.LinkedFile => "Linked file",
        KeyframeRequirementKind.Voice => "Narration",
        _ => throw new ArgumentOutOfRangeException(nameof(requirement), requirement.Kind, "No words are defined for this requirement."),
    };

    /// <summary>
    /// The text of a need's go-to link: sheets, reference images and scenes
    /// name the tab they go to; a broken link and any other need keep the
    /// plain words.
    /// <seealso cref="What"/>
    /// </summary>
    public static string GoLabel(KeyframeRequirement requirement, string? locationName = null) =>
        requirement.Kind switch
        {
            KeyframeRequirementKind.Sheet when !requirement.IsBrokenLink => "Go to " + requirement.SubjectName + " on the Characters tab",
            KeyframeRequirementKind.Reference when !requirement.IsBrokenLink => "Go to " + requirement.SubjectName + " on the Locations/Scenes tab",
            KeyframeRequirementKind.Scene when !requirement.IsBrokenLink => "Go to " + ViewSubject(requirement, locationName) + " on the Locations/Scenes tab",
            _ => What(requirement, locationName),
        };

    /// <summary>Name a scene with its location when the location's own name is
    /// known (scene alone is fine and unchanged when it is NOT).</summary>
    public static string ViewSubject(KeyframeRequirement requirement, string? locationName) =>
        string.IsNullOrWhiteSpace(locationName)
            ? requirement.SubjectName
            : locationName.Trim() + " · " + requirement.SubjectName;
}
