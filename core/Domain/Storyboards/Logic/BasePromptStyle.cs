using System.Text.RegularExpressions;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Catches a style written into the base prompt's Subject, where it would not lead the sheets and
/// prompts as the Style does, and moves it to the Style.
/// </summary>
public static partial class BasePromptStyle
{
    /// <summary>
    /// Whether the Subject reads like a style: it names how the pictures are drawn, such as
    /// "watercolour illustration" or "in the style of a 1990s anime".
    /// </summary>
    public static bool SubjectLooksLikeStyle(BasePrompt prompt) =>
        !string.IsNullOrWhiteSpace(prompt.Subject) && StyleWords().IsMatch(prompt.Subject);

    /// <summary>
    /// Moves a Subject that reads like a style to the Style, after any style already written there,
    /// and empties the Subject. Reports whether anything moved: nothing does while the Subject does
    /// not read like a style.
    /// </summary>
    public static bool MoveSubjectToStyle(BasePrompt prompt)
    {
        if (!SubjectLooksLikeStyle(prompt))
        {
            return false;
        }

        var subject = prompt.Subject.Trim();
        var style = prompt.Style.TrimEnd();
        prompt.Style = style.Length == 0 ? subject : style + "\n" + subject;
        prompt.Subject = "";
        return true;
    }

    /// <summary>Words that name how a picture is drawn rather than what it shows.</summary>
    [GeneratedRegex(
        @"\b(?:style|styled|illustration|illustrated|watercolou?r|painterly|cel[- ]shaded|line ?art|linework|"
        + @"pixel art|anime|manga|photorealistic|hand[- ]drawn|claymation|stop[- ]motion|flat colou?rs?|"
        + @"[23]d (?:animation|render(?:ed)?))\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex StyleWords();
}
