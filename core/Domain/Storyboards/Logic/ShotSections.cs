using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>One section of a shot's screen and whether every need it holds is met, for the section's mark.</summary>
/// <param name="Section">The section.</param>
/// <param name="IsMet">Whether the shot has everything this section asks for.</param>
public sealed record ShotSectionState(ShotSection Section, bool IsMet);

/// <summary>
/// Which sections a shot's screen has, how far each is met, and which one opens. A generated shot
/// is worked through who and where, the start image, the clip and the story; a supplied shot
/// through its file and the story; any other shot through its file, its start image and the story.
/// </summary>
public static class ShotSections
{
    /// <summary>The shot's sections in the order its tabs show them, each marked met while none of its needs is missing.</summary>
    public static IReadOnlyList<ShotSectionState> Of(KeyframeReadiness readiness) =>
        [.. SectionsFor(readiness.Making).Select(section => new ShotSectionState(section,
            readiness.Requirements.Where(requirement => SectionOf(requirement.Kind) == section)
                .All(requirement => requirement.IsMet)))];

    /// <summary>
    /// The section to show: the one asked for where the shot has it, otherwise the section of the
    /// first thing the shot still needs, and the first section when it needs nothing.
    /// </summary>
    public static ShotSection Resolve(KeyframeReadiness readiness, ShotSection? section)
    {
        var sections = SectionsFor(readiness.Making);
        if (section is { } asked && sections.Contains(asked))
        {
            return asked;
        }

        return readiness.FirstMissing is { } missing && sections.Contains(SectionOf(missing.Kind))
            ? SectionOf(missing.Kind)
            : sections[0];
    }

    /// <summary>The first thing still missing among the needs the section holds; null when the section is met.</summary>
    public static KeyframeRequirement? FirstMissingIn(KeyframeReadiness readiness, ShotSection section) =>
        readiness.Requirements.FirstOrDefault(requirement => !requirement.IsMet && SectionOf(requirement.Kind) == section);

    /// <summary>The sections a shot made this way has, the one it leads with first.</summary>
    private static ShotSection[] SectionsFor(KeyframeMaking making) => making switch
    {
        KeyframeMaking.Generated => [ShotSection.WhoAndWhere, ShotSection.StartImage, ShotSection.Clip, ShotSection.Story],
        KeyframeMaking.Supplied => [ShotSection.File, ShotSection.Story],
        _ => [ShotSection.File, ShotSection.StartImage, ShotSection.Story],
    };

    /// <summary>The section where a need is met.</summary>
    public static ShotSection SectionOf(KeyframeRequirementKind kind) => kind switch
    {
        KeyframeRequirementKind.StartPrompt or KeyframeRequirementKind.StartImage
            or KeyframeRequirementKind.ReferenceSourceGone => ShotSection.StartImage,
        KeyframeRequirementKind.VideoPrompt or KeyframeRequirementKind.Video => ShotSection.Clip,
        KeyframeRequirementKind.LinkedFile => ShotSection.File,
        KeyframeRequirementKind.Voice => ShotSection.Story,
        _ => ShotSection.WhoAndWhere,
    };
}
