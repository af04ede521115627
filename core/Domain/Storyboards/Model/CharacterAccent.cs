namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// A character's accent colour and where it goes, so the same colour marks the same person in
/// their sheets and in every shot that links them.
/// </summary>
public sealed class CharacterAccent
{
    /// <summary>The colour as "#rrggbb"; empty while none is chosen, and then nothing is sent.</summary>
    public string Colour { get; set; } = "";

    /// <summary>Where the colour goes: behind the figure, or on one piece of clothing.</summary>
    public AccentPlacement Placement { get; set; }

    /// <summary>
    /// The piece of clothing that takes the colour, such as "her scarf"; read only under
    /// <see cref="AccentPlacement.Clothing"/>, where a blank item sends nothing.
    /// </summary>
    public string Clothing { get; set; } = "";
}

/// <summary>Where a character's accent colour goes.</summary>
public enum AccentPlacement
{
    /// <summary>A soft shape behind the figure.</summary>
    Behind,

    /// <summary>One piece of clothing, named in <see cref="CharacterAccent.Clothing"/>.</summary>
    Clothing,
}
