using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// How the files made for a storyboard are named: each take of a target gets its own numbered name
/// in the storyboard's generated folder, such as "generated/shot-4-clip-take-2.mp4".
/// </summary>
public static class TakeFileNames
{
    /// <summary>Where the storyboard's own generations are saved, inside its bin folder.</summary>
    internal const string GeneratedFolder = "generated";

    /// <summary>
    /// The path relative to the files root of a name relative to the storyboard's bin folder. A
    /// storyboard without a bin folder keeps its names at the root.
    /// </summary>
    public static string StorePath(Storyboard storyboard, string name)
    {
        var folder = storyboard.BinFolder.Trim().TrimEnd('/');
        var trimmed = name.TrimStart('/');

        return folder.Length == 0 ? trimmed : folder + "/" + trimmed;
    }

    /// <summary>
    /// The kind of file a slot takes: a start image and every reference picture take an image,
    /// every clip slot a video.
    /// </summary>
    public static FileKind KindOf(TakeTargetKind kind) =>
        kind is TakeTargetKind.KeyframeImage or TakeTargetKind.Picture or TakeTargetKind.Character
            or TakeTargetKind.Place or TakeTargetKind.Thing
            ? FileKind.Image
            : FileKind.Video;

    /// <summary>
    /// The folder, relative to the bin folder, a kind's takes are saved in. Every kind is saved
    /// in the generated folder, where the sends reserve their names and look for the results.
    /// </summary>
    public static string Folder(TakeTargetKind kind) => GeneratedFolder;

    /// <summary>The extension, with its dot, a slot's file gets when it brings none of its own.</summary>
    public static string DefaultExtension(TakeTargetKind kind) =>
        KindOf(kind) is FileKind.Image ? ".png" : ".mp4";

    /// <summary>
    /// The name, relative to the bin folder, of a target's take with the given number, or null
    /// when the record holding the target's slot is no longer on the storyboard.
    /// </summary>
    internal static string? NameOf(Storyboard storyboard, TakeTarget target, int number) =>
        Stem(storyboard, target, number) is { } stem
            ? $"{Folder(target.Kind)}/{stem}{DefaultExtension(target.Kind)}"
            : null;

    /// <summary>
    /// A target's take name with the given number, without its folder and extension, such as
    /// "character-anna-sheet-take-1", or null when the record holding the target's slot is no longer
    /// on the storyboard.
    /// </summary>
    public static string? Stem(Storyboard storyboard, TakeTarget target, int number) =>
        StemOf(storyboard, target) is { } stem ? $"{stem}-take-{number}" : null;

    /// <summary>
    /// What a target's take names start with: the shot's number and slot, such as "shot-4-clip",
    /// or the record's kind and name, such as "character-anna-sheet" or "prop-lamp-broken". A
    /// record without a name is told apart by the start of its ID.
    /// </summary>
    private static string? StemOf(Storyboard storyboard, TakeTarget target)
    {
        if (!TakeTargets.Exists(storyboard, target))
        {
            return null;
        }

        var id = target.SubjectID;

        switch (target.Kind)
        {
            case TakeTargetKind.Keyframe or TakeTargetKind.KeyframeImage or TakeTargetKind.KeyframeVideo:
                var slot = target.Kind switch
                {
                    TakeTargetKind.KeyframeImage => "start",
                    TakeTargetKind.KeyframeVideo => "video",
                    _ => "clip",
                };
                return $"shot-{TakeTargets.KeyframeOf(storyboard, target)!.ShotName()}-{slot}";

            case TakeTargetKind.Character:
                var sheet = storyboard.CharacterSheets.First(candidate => candidate._id == id);
                return $"character-{Slug(sheet.Name, sheet._id)}-sheet";

            case TakeTargetKind.Place:
                var location = storyboard.Locations.First(candidate => candidate._id == id);
                return $"location-{Slug(location.Name, location._id)}";

            case TakeTargetKind.Thing:
                var prop = storyboard.Props.First(candidate => candidate._id == id);
                return $"prop-{Slug(prop.Name, prop._id)}";

            case TakeTargetKind.Picture:
                foreach (var owner in storyboard.CharacterSheets)
                {
                    if (owner.Variants.FirstOrDefault(variant => variant._id == id) is { } variant)
                    {
                        return $"character-{Slug(owner.Name, owner._id)}-{Slug(variant.Outfit, variant._id)}";
                    }
                }

                foreach (var place in storyboard.Locations)
                {
                    if (place.Views.FirstOrDefault(view => view._id == id) is { } view)
                    {
                        return $"location-{Slug(place.Name, place._id)}-{Slug(view.Name, view._id)}";
                    }
                }

                var thing = TakeTargets.OwnerOfState(storyboard, id)!;
                var state = TakeTargets.FindState(storyboard, id)!;
                return $"prop-{Slug(thing.Name, thing._id)}-{Slug(state.Name, state._id)}";

            default:
                return null;
        }
    }

    /// <summary>A record's name as a file name part, or the start of its ID where the name leaves nothing.</summary>
    private static string Slug(string name, Guid id) => PieceFileNames.Slug(name, id.ToString("N")[..8]);
}
