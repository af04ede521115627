/*
 * Builds and parses drop-zone values of the form "kind:id", where the N format writes the GUID as
 * 32 hex digits with no hyphens. A card zone pairs one of the kind constants with an entity id. A
 * take zone puts "take-" before the lowercase name of a take target's kind. ParseTake reverses
 * that through ParseCard and a case-insensitive enum parse.
 */
namespace TELTATRO.VideoProducerContext.Blick.Forms;

/// <summary>
/// The value the drag payload reports when dropped: the card the subject was dropped onto.
/// </summary>
public static class DragZones
{
    /// <summary>The main storyboard list: add at a position, reorder within it.</summary>
    public const string Storyboard = "storyboard";

    public const string StyleReference = "style-reference";

    public const string KeyframeKind = "keyframe";

    public const string KeyframeAssetKind = "keyframe-asset";

    public const string KeyframeEndImageKind = "keyframe-end-image";

    public const string CharacterKind = "character";

    public const string CharacterStarterKind = "character-starter";

    public const string VariantKind = "variant";

    public const string LocationKind = "location";

    public const string LocationViewKind = "location-view";

    public const string PropKind = "prop";

    public const string PropStateKind = "prop-state";

    /// <summary>A take on a card — a drop of a visual asset file.</summary>
    public const string TakePrefix = "take-";

    public static string Prop(Guid id) => $"{PropKind}:{id:N}";

    public static string PropState(Guid id) => $"{PropStateKind}:{id:N}";

    public static string Keyframe(Guid id) => $"{KeyframeKind}:{id:N}";

    public static string KeyframeAsset(Guid id) => $"{KeyframeAssetKind}:{id:N}";

    public static string KeyframeEndImage(Guid id) => $"{KeyframeEndImageKind}:{id:N}";

    public static string Character(Guid id) => $"{CharacterKind}:{id:N}";

    public static string CharacterStarter(Guid id) => $"{CharacterStarterKind}:{id:N}";

    public static string Variant(Guid id) => $"{VariantKind}:{id:N}";

    public static string Location(Guid id) => $"{LocationKind}:{id:N}";

    public static string LocationView(Guid id) => $"{LocationViewKind}:{id:N}";

    /// <summary>
    /// The kind name is lowered here and parsed ignoring case in ParseTake, so the two round-trip.
    /// </summary>
    public static string Take(Core.Domain.Storyboards.Logic.TakeTarget target) =>
        $"{TakePrefix}{target.Kind.ToString().ToLowerInvariant()}:{target.SubjectID:N}";

    public static Core.Domain.Storyboards.Logic.TakeTarget? ParseTake(string? zone)
    {
        // Rejects anything ParseCard rejects, a kind without the prefix, and a suffix that is not
        // a TakeTargetKind name; Enum.TryParse also takes a numeric suffix.
        if (ParseCard(zone) is not ({ } kind, Guid id)
            || !kind.StartsWith(TakePrefix, StringComparison.Ordinal)
            || !Enum.TryParse<Core.Domain.Storyboards.Logic.TakeTargetKind>(kind[TakePrefix.Length..], true, out var take))
        {
            return null;
        }

        return new Core.Domain.Storyboards.Logic.TakeTarget(take, id);
    }

    public static (string Kind, Guid ID)? ParseCard(string? zone)
    {
        if (string.IsNullOrWhiteSpace(zone))
        {
            return null;
        }

        var separator = zone.IndexOf(':');
        // A colon at index zero leaves an empty kind, so only a non-empty kind before the first
        // colon is accepted, and everything after that colon must parse as a GUID.
        if (separator <= 0)
        {
            return null;
        }

        return !Guid.TryParse(zone[(separator + 1)..], out var id)
            ? null
            : (zone[..separator], id);
    }
}
