using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a shot can need before it is ready, one kind for each need.</summary>
public enum KeyframeRequirementKind
{
    /// <summary>Someone on screen.</summary>
    Character,

    /// <summary>The three-panel sheet of a character in the shot.</summary>
    Sheet,

    /// <summary>The reference image of the shot's location.</summary>
    Reference,

    /// <summary>The picture of the location view the shot uses.</summary>
    Scene,

    /// <summary>A location the shot is set in.</summary>
    Location,

    /// <summary>What the shot shows, written out: what its start image prompt is made from.</summary>
    StartPrompt,

    /// <summary>The shot's start image, on disk.</summary>
    StartImage,

    /// <summary>The prompt the clip is made from.</summary>
    VideoPrompt,

    /// <summary>The generated shot's clip, a video on disk.</summary>
    Video,

    /// <summary>The file linked as the shot's own, for a shot that is not generated.</summary>
    Video2,

    /// <summary>The narration spoken over the shot.</summary>
    Voice,
}

/// <summary>One need of a shot: what it is, about which subject, and whether it is met.</summary>
public sealed class KeyframeRequirement
{
    /// <summary>Which need this is.</summary>
    public KeyframeRequirementKind Kind { get; set; }

    /// <summary>The name of the record the need is about, such as a location's; blank when it is about none.</summary>
    public string SubjectName { get; set; } = "";

    /// <summary>Whether the shot has what this need asks for.</summary>
    public bool IsMet { get; set; }

    /// <summary>
    /// Whether the shot points at a record that no longer exists, so there is nothing to go to and
    /// the link has to be chosen again.
    /// </summary>
    public bool IsBrokenLink { get; set; }

    /// <summary>What the writer does to meet the need, as the shot's card says it.</summary>
    public string ToMeet { get; set; } = "";
}

/// <summary>A shot's needs in the order they are worked through, and how many are met.</summary>
public sealed class KeyframeReadiness
{
    /// <summary>Every need of the shot, in working order.</summary>
    public IReadOnlyList<KeyframeRequirement> Requirements { get; set; } = [];

    /// <summary>How many of the needs are met.</summary>
    public int MetCount => Requirements.Count(requirement => requirement.IsMet);

    /// <summary>Whether every need is met, so the shot is ready.</summary>
    public bool IsReady => Requirements.All(requirement => requirement.IsMet);

    /// <summary>The first need still unmet, the one to work on next; null when the shot is ready.</summary>
    public KeyframeRequirement? FirstMissing => Requirements.FirstOrDefault(requirement => !requirement.IsMet);
}

/// <summary>
/// Works out what a shot still needs. A generated shot needs its place and that place's picture,
/// what it shows written out, a start image, a clip and its narration; any other shot needs a
/// start image, its linked file and its narration.
/// </summary>
public static class KeyframeRequirements
{
    /// <summary>The name a view that was deleted goes by in its need.</summary>
    public const string DeletedViewName = "deleted view";

    /// <summary>
    /// The shot's needs and how far they are met. A file counts while it is listed and not
    /// missing; without a media list (null), a linked file counts as there.
    /// </summary>
    public static KeyframeReadiness Of(Storyboard storyboard, Keyframe keyframe, IEnumerable<MediaItem>? media)
    {
        var mediaByID = media?.ToDictionary(item => item._id);
        var requirements = new List<KeyframeRequirement>();
        var isGenerated = KeyframeMakings.Of(keyframe) == KeyframeMaking.Generated;

        if (isGenerated)
        {
            AddPlace(requirements, storyboard, keyframe, mediaByID);
            requirements.Add(Need(KeyframeRequirementKind.StartPrompt, !string.IsNullOrWhiteSpace(keyframe.Prompt),
                "Write what the shot shows"));
        }

        requirements.Add(Need(KeyframeRequirementKind.StartImage, IsOnDisk(keyframe.ImageMediaItemID, mediaByID),
            "Pick or make the start image"));

        // A generated shot's file is its clip, so it must be a video; any other shot's linked file
        // may be an image standing in for the video.
        requirements.Add(isGenerated
            ? Need(KeyframeRequirementKind.Video, IsOnDisk(keyframe.AssetMediaItemID, mediaByID, FileKind.Video),
                "Make or link the clip")
            : Need(KeyframeRequirementKind.Video2, IsOnDisk(keyframe.AssetMediaItemID, mediaByID),
                "Link the shot's file"));

        requirements.Add(Need(KeyframeRequirementKind.Voice, !string.IsNullOrWhiteSpace(keyframe.Narration),
            "Write the narration"));

        return new KeyframeReadiness { Requirements = requirements };
    }

    /// <summary>
    /// The place's needs: a live location, then the picture the shot is drawn in, its view's when
    /// it uses one, otherwise the location's reference image.
    /// </summary>
    private static void AddPlace(List<KeyframeRequirement> requirements, Storyboard storyboard, Keyframe keyframe,
        IReadOnlyDictionary<Guid, MediaItem>? mediaByID)
    {
        var location = keyframe.LocationID is { } locationID
            ? storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID)
            : null;

        if (location is null)
        {
            var isBroken = keyframe.LocationID is not null;
            requirements.Add(new KeyframeRequirement
            {
                Kind = KeyframeRequirementKind.Location,
                IsBrokenLink = isBroken,
                ToMeet = isBroken ? "Choose the location again: the one chosen was deleted" : "Choose where the shot is set",
            });
            return;
        }

        requirements.Add(new KeyframeRequirement
        {
            Kind = KeyframeRequirementKind.Location,
            SubjectName = location.Name.Trim(),
            IsMet = true,
            ToMeet = "Choose where the shot is set",
        });

        if (keyframe.LocationViewID is { } viewID)
        {
            var view = location.Views.FirstOrDefault(candidate => candidate._id == viewID);
            requirements.Add(view is null
                ? new KeyframeRequirement
                {
                    Kind = KeyframeRequirementKind.Scene,
                    SubjectName = DeletedViewName,
                    IsBrokenLink = true,
                    ToMeet = "Choose the view again: the one chosen was deleted",
                }
                : new KeyframeRequirement
                {
                    Kind = KeyframeRequirementKind.Scene,
                    SubjectName = view.Name.Trim(),
                    IsMet = IsOnDisk(view.MediaItemID, mediaByID),
                    ToMeet = $"Make or link the image of {location.Name.Trim()} · {view.Name.Trim()}",
                });
            return;
        }

        requirements.Add(new KeyframeRequirement
        {
            Kind = KeyframeRequirementKind.Reference,
            SubjectName = location.Name.Trim(),
            IsMet = IsOnDisk(location.ReferenceMediaItemID, mediaByID),
            ToMeet = $"Make or link the reference image for {location.Name.Trim()}",
        });
    }

    private static KeyframeRequirement Need(KeyframeRequirementKind kind, bool isMet, string toMeet) =>
        new() { Kind = kind, IsMet = isMet, ToMeet = toMeet };

    /// <summary>
    /// Whether a linked file is there: listed, not missing and, where a kind is asked for, of that
    /// kind. Without a media list only the link is checked.
    /// </summary>
    private static bool IsOnDisk(Guid? mediaItemID, IReadOnlyDictionary<Guid, MediaItem>? mediaByID, FileKind? kind = null)
    {
        if (mediaItemID is not { } id)
        {
            return false;
        }

        if (mediaByID is null)
        {
            return true;
        }

        return mediaByID.TryGetValue(id, out var item) && !item.IsMissing && (kind is null || item.Kind == kind);
    }
}
