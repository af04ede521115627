using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The colour rule: a line in the prompts asking for nothing else in the frame to be strongly
/// coloured, so the characters' accent colours are the colours that stand out.
/// </summary>
public static class ColourRules
{
    /// <summary>The line the prompts carry while the rule is on.</summary>
    public const string Line = "Nothing else in the frame is strongly coloured unless the shot asks for it.";

    /// <summary>
    /// The colour rule's line for the storyboard: <see cref="Line"/> while the base prompt's rule is
    /// on, or automatic and some character has an accent that is sent; otherwise empty.
    /// </summary>
    public static string LineFor(Storyboard storyboard) => storyboard.BasePrompt.ColourRule switch
    {
        ColourRuleMode.On => Line,
        ColourRuleMode.Automatic when storyboard.CharacterSheets
            .Any(sheet => CharacterAccentSentence.Of(sheet.Accent, sheet.Name) is not null) => Line,
        _ => "",
    };

    /// <summary>
    /// The colour line for a prop's own pictures, by the prop's colour rule: in full colour or in
    /// black and white whatever the storyboard's rule says; or, following the storyboard, not
    /// strongly coloured while the storyboard's rule is on. Empty where nothing is asked.
    /// </summary>
    public static string LineFor(Storyboard storyboard, Prop prop) => prop.ColourRule switch
    {
        PropColourRule.AlwaysColour => "The object is in full colour.",
        PropColourRule.BlackAndWhite => "The object is in black and white.",
        _ => LineFor(storyboard).Length > 0 ? "The object is not strongly coloured." : "",
    };
}
