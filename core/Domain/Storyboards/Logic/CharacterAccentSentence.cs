using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// A character's accent as the one sentence their prompts carry, so the same colour marks the same
/// person in their sheets and shots.
/// </summary>
internal static class CharacterAccentSentence
{
    /// <summary>
    /// The sentence for the accent, naming the person as <paramref name="who"/>; null while there is
    /// nothing to send: no accent, no colour, or clothing chosen with no item named.
    /// </summary>
    internal static string? Of(CharacterAccent? accent, string who)
    {
        var colour = accent?.Colour.Trim() ?? "";
        if (colour.Length == 0)
        {
            return null;
        }

        if (accent!.Placement == AccentPlacement.Clothing)
        {
            var item = accent.Clothing.Trim();
            return item.Length == 0
                ? null
                : $"{who}'s accent colour, {colour}, is on one piece of clothing only: {item}.";
        }

        return $"{who}'s accent colour, {colour}, is a soft shape behind the figure.";
    }
}
