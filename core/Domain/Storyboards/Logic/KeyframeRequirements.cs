using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a shot can need before it is ready, one kind for each need.</summary>
public enum KeyframeRequirementKind
{
    /// <summary>
    /// A character on screen, with the picture they are drawn from on disk: their outfit's where
    /// one is picked and has a picture, otherwise their sheet's.
    /// </summary>
    Character,

    /// <summary>The three-panel sheet of a character in the shot.</summary>
    Sheet,

    /// <summary>The reference image of the shot's location.</summary>
    Reference,

    /// <summary>The picture of the location view the shot uses.</summary>
    Scene,

    /// <summary>The location the shot is set in, with its reference image on disk.</summary>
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
    LinkedFile,

    /// <summary>The narration spoken over the shot.</summary>
    Voice,

    /// <summary>The picture of the location view the shot is set in, on disk.</summary>
    LocationView,

    /// <summary>Who is on screen: at least one character, or the writer's word that no one is.</summary>
    WhoIsOnScreen,

    /// <summary>A character linked to the shot whose sheet was deleted, so the link has to go.</summary>
    CharacterLink,

    /// <summary>A thing linked to the shot that was deleted, so the link has to go.</summary>
    PropLink,

    /// <summary>A place chosen for the shot, where none is chosen yet or the chosen one was deleted.</summary>
    NoLocation,

    /// <summary>
    /// A picture one or more shots are drawn with, such as a character's sheet, an outfit, a
    /// location or a view, that has not been made or linked yet. The subject is the picture's record.
    /// </summary>
    MissingReference,

    /// <summary>
    /// A picture shots are drawn with that is there, but the picture it was made from was replaced
    /// after its prompt was copied, so it is made again.
    /// </summary>
    ReferenceSourceReplaced,

    /// <summary>A picture shots are drawn with that is linked, but whose file has gone from disk.</summary>
    ReferenceImageLost,

    /// <summary>
    /// A generated shot whose start image is made from a picture or shot that no longer exists. It
    /// is blocked while the shot has no start image, since nothing is left to make it from.
    /// </summary>
    ReferenceSourceGone,

    /// <summary>The shot screen's name for <see cref="Character"/>: a character chosen for the shot, and their picture.</summary>
    CharacterSelected = Character,

    /// <summary>The shot screen's name for <see cref="StartPrompt"/>: the prompt the start image is made from.</summary>
    BasePrompt = StartPrompt,

    /// <summary>The shot screen's name for <see cref="VideoPrompt"/>: how the shot moves, settled in words.</summary>
    Settled = VideoPrompt,

    /// <summary>The shot screen's name for <see cref="Video"/>: the generated shot's clip, on disk.</summary>
    ClipExists = Video,

    /// <summary>The shot screen's name for <see cref="LinkedFile"/>: the file linked as the shot's own, on disk.</summary>
    FileExists = LinkedFile,

    /// <summary>The next step's name for <see cref="Video"/>: the generated shot itself, its clip, made.</summary>
    MissingShotImage = Video,
}

/// <summary>One need of a shot: what it is, about which subject, and whether it is met.</summary>
public sealed class KeyframeRequirement
{
    /// <summary>Which need this is.</summary>
    public KeyframeRequirementKind Kind { get; set; }

    /// <summary>
    /// The record the need is about, such as the character sheet, the location or the view, so it
    /// can be gone to; empty when it is about none.
    /// </summary>
    public Guid SubjectID { get; set; }

    /// <summary>The name of the record the need is about, such as a location's; blank when it is about none.</summary>
    public string SubjectName { get; set; } = "";

    /// <summary>Whether the shot has what this need asks for.</summary>
    public bool IsMet { get; set; }

    /// <summary>
    /// Whether the shot points at a record that no longer exists, so there is nothing to go to and
    /// the link has to be chosen again.
    /// </summary>
    public bool IsBrokenLink { get; set; }

    /// <summary>
    /// Whether nothing can be done about the need as it stands, because what it would be made from
    /// is gone; its <see cref="ToMeet"/> words say what happened.
    /// </summary>
    public bool IsBlocked { get; set; }

    /// <summary>What the writer does to meet the need, as the shot's card says it.</summary>
    public string ToMeet { get; set; } = "";
}

/// <summary>A shot's needs in the order they are worked through, and how many are met.</summary>
public sealed class KeyframeReadiness
{
    /// <summary>Every need of the shot, in working order.</summary>
    public IReadOnlyList<KeyframeRequirement> Requirements { get; set; } = [];

    /// <summary>How the shot is made, which decides what it needs and the sections of its screen.</summary>
    public KeyframeMaking Making { get; set; }

    /// <summary>How many of the needs are met.</summary>
    public int MetCount => Requirements.Count(requirement => requirement.IsMet);

    /// <summary>Whether every need is met, so the shot is ready.</summary>
    public bool IsReady => Requirements.All(requirement => requirement.IsMet);

    /// <summary>The first need still unmet, the one to work on next; null when the shot is ready.</summary>
    public KeyframeRequirement? FirstMissing => Requirements.FirstOrDefault(requirement => !requirement.IsMet);
}

/// <summary>
/// Works out what a shot still needs. A generated shot needs who is on screen and their pictures,
/// its place and that place's picture, what it shows written out, a start image, how it moves, a clip
/// and its narration; a supplied shot needs its linked file and its narration, and any other shot a
/// start image as well.
/// </summary>
public static class KeyframeRequirements
{
    /// <summary>
    /// The shot's needs and how far they are met. A file counts while it is listed and not
    /// missing; without a media list (null), a linked file counts as there.
    /// </summary>
    public static KeyframeReadiness Of(Storyboard storyboard, Keyframe keyframe, IEnumerable<MediaItem>? media)
    {
        var mediaByID = media?.ToDictionary(item => item._id);
        var requirements = new List<KeyframeRequirement>();
        var making = KeyframeMakings.Of(keyframe);
        var isGenerated = making == KeyframeMaking.Generated;

        if (isGenerated)
        {
            AddWhoAndWhere(requirements, storyboard, keyframe, mediaByID);
            requirements.Add(Need(KeyframeRequirementKind.StartPrompt, !string.IsNullOrWhiteSpace(keyframe.Prompt),
                "Write what the shot shows"));
        }

        // A supplied shot's picture is its file, so it asks for no start image.
        if (making != KeyframeMaking.Supplied)
        {
            requirements.Add(Need(KeyframeRequirementKind.StartImage, IsOnDisk(keyframe.ImageMediaItemID, mediaByID),
                "Pick or make the start image"));
        }

        if (isGenerated)
        {
            requirements.Add(Need(KeyframeRequirementKind.VideoPrompt, !string.IsNullOrWhiteSpace(keyframe.Motion),
                "Write how the shot moves"));
        }

        // A generated shot's file is its clip, so it must be a video; any other shot's linked file
        // may be an image standing in for the video.
        requirements.Add(isGenerated
            ? Need(KeyframeRequirementKind.Video, IsOnDisk(keyframe.AssetMediaItemID, mediaByID, FileKind.Video),
                "Make or link the clip")
            : Need(KeyframeRequirementKind.LinkedFile, IsOnDisk(keyframe.AssetMediaItemID, mediaByID),
                "Link the shot's file"));

        requirements.Add(Need(KeyframeRequirementKind.Voice, !string.IsNullOrWhiteSpace(keyframe.Narration),
            "Write the narration"));

        return new KeyframeReadiness { Requirements = requirements, Making = making };
    }

    /// <summary>
    /// The who-and-where needs, in the order the section asks them: who is on screen, the picture
    /// of each person, the links to records that were deleted, then the place and the picture the
    /// shot is drawn in, its view's when it uses one that still exists, otherwise the location's.
    /// </summary>
    private static void AddWhoAndWhere(List<KeyframeRequirement> requirements, Storyboard storyboard, Keyframe keyframe,
        IReadOnlyDictionary<Guid, MediaItem>? mediaByID)
    {
        requirements.Add(Need(KeyframeRequirementKind.WhoIsOnScreen, keyframe.NoOneOnScreen || keyframe.Characters.Count > 0,
            "Say who is on screen"));

        // With no one on screen the links stay on the shot but ask for nothing.
        if (!keyframe.NoOneOnScreen)
        {
            foreach (var link in keyframe.Characters)
            {
                var sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == link.CharacterSheetID);
                if (sheet is null)
                {
                    requirements.Add(new KeyframeRequirement
                    {
                        Kind = KeyframeRequirementKind.CharacterLink,
                        SubjectID = link.CharacterSheetID,
                        IsBrokenLink = true,
                        ToMeet = "Take out the character that was deleted",
                    });
                    continue;
                }

                var outfit = link.CharacterVariantID is { } variantID
                    ? sheet.Variants.FirstOrDefault(variant => variant._id == variantID)
                    : null;
                requirements.Add(new KeyframeRequirement
                {
                    Kind = KeyframeRequirementKind.Character,
                    SubjectID = sheet._id,
                    SubjectName = sheet.Name.Trim(),
                    IsMet = IsOnDisk(outfit?.MediaItemID ?? sheet.ReferenceMediaItemID, mediaByID),
                    ToMeet = outfit is null
                        ? $"Make or link the sheet for {sheet.Name.Trim()}"
                        : $"Make or link the picture of {sheet.Name.Trim()} in {outfit.Outfit.Trim()}",
                });
            }
        }

        foreach (var link in keyframe.Props.Where(link => storyboard.Props.All(prop => prop._id != link.PropID)))
        {
            requirements.Add(new KeyframeRequirement
            {
                Kind = KeyframeRequirementKind.PropLink,
                SubjectID = link.PropID,
                IsBrokenLink = true,
                ToMeet = "Take out the prop that was deleted",
            });
        }

        var location = keyframe.LocationID is { } locationID
            ? storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID)
            : null;

        if (location is null)
        {
            var isBroken = keyframe.LocationID is not null;
            requirements.Add(new KeyframeRequirement
            {
                Kind = KeyframeRequirementKind.NoLocation,
                IsBrokenLink = isBroken,
                ToMeet = isBroken ? "Choose the location again: the one chosen was deleted" : "Choose where the shot is set",
            });
            return;
        }

        // A view that is gone leaves the shot drawn in the location's own image, so that is what it
        // needs.
        if (KeyframeLocation.ViewOf(storyboard, keyframe) is { } view)
        {
            requirements.Add(new KeyframeRequirement
            {
                Kind = KeyframeRequirementKind.LocationView,
                SubjectID = view._id,
                SubjectName = view.Name.Trim(),
                IsMet = IsOnDisk(view.MediaItemID, mediaByID),
                ToMeet = $"Make or link the image of {location.Name.Trim()} · {view.Name.Trim()}",
            });
            return;
        }

        requirements.Add(new KeyframeRequirement
        {
            Kind = KeyframeRequirementKind.Location,
            SubjectID = location._id,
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
