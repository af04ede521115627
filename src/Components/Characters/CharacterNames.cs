/*
 * Builds display names for a character sheet and its outfit variants, trimming text and falling
 * back to fixed wording when either is blank.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Characters;

/// <summary>
/// What the character sheet calls itself.
/// </summary>
public static class CharacterNames
{
    public const string Unnamed = "Unnamed character";

    /// <summary>
    /// A null or whitespace-only name gives Unnamed instead of an empty label.
    /// </summary>
    public static string Of(CharacterSheet sheet) =>
        string.IsNullOrWhiteSpace(sheet.Name)
            ? Unnamed
            : sheet.Name.Trim();

    /// <summary>
    /// A blank outfit yields, for example, "Kit, unnamed outfit"; characterName is inserted
    /// untrimmed.
    /// </summary>
    public static string Outfit(
        string characterName,
        CharacterVariant variant) =>
        $"{characterName}, {(string.IsNullOrWhiteSpace(variant.Outfit) ? "unnamed outfit" : variant.Outfit.Trim())}";
}
