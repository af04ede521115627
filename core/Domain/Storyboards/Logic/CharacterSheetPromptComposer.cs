using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptSentences;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Composes the prompts a character's sheets are made from: the three-panel sheet of the character
/// from the house template and their Look, and the sheet of each outfit from the main sheet and the
/// outfit. The prompts call the person "the character", never by name, so a rename leaves them and
/// their pictures as they are.
/// </summary>
public static class CharacterSheetPromptComposer
{
    /// <summary>What the prompts call the person.</summary>
    private const string Who = "The character";

    /// <summary>
    /// The house template: three panels of one person in one image on plain gray, so the sheet shows
    /// one face for every shot to copy. Separate images would give different people.
    /// </summary>
    private static readonly string[] Template =
    [
        "A character sheet: one image in three panels side by side, all of the same character, on a plain gray background.",
        "Left panel: full body from the front, headless, the panel ending at the neck.",
        "Middle panel: full body from the back, showing the back of the head.",
        "Right panel: chest-up close-up of the face from the front, the only panel that shows the face.",
        "The same person, clothes and proportions in all three panels. No text or labels.",
    ];

    /// <summary>
    /// Whether the Base prompt has a house style written, which the sheets are drawn in and whose
    /// style reference goes with the main sheet's prompt.
    /// </summary>
    public static bool IsStyled(BasePrompt basePrompt) => !string.IsNullOrWhiteSpace(basePrompt.Style);

    /// <summary>
    /// The main sheet's prompt: the house style word for word, the three-panel template, the Look and
    /// the accent, the starter image to copy the person from and the images attached for style, and
    /// the project's extra lines, each block apart. Images are named by file, as attached.
    /// </summary>
    public static string ComposeMain(Storyboard storyboard, CharacterSheet sheet,
        IReadOnlyList<ReferenceImageName>? references, ReferenceImageName? starterReference,
        IReadOnlyList<string>? extraPromptLines)
    {
        var person = new List<string>();
        if (!string.IsNullOrWhiteSpace(sheet.Look))
        {
            person.Add(Who + ": " + EndSentence(sheet.Look.Trim()));
        }
        if (CharacterAccentSentence.Of(sheet.Accent, Who) is { } accent)
        {
            person.Add(accent);
        }

        var images = new List<string>();
        if (starterReference is not null)
        {
            images.Add($"The attached {starterReference.Label} ({starterReference.FileName}) shows the character: "
                + "copy their face, hair, build and clothes from it.");
        }
        images.AddRange((references ?? [])
            .Select(reference => $"Match the drawing style of the attached {reference.Label} ({reference.FileName})."));

        return Join(storyboard, [string.Join("\n", Template), Lines(person), Lines(images)], extraPromptLines);
    }

    /// <summary>
    /// An outfit's sheet prompt: the house style word for word, the same three panels of the
    /// character in the attached main sheet with only the clothes changed to the outfit, the accent,
    /// and the project's extra lines. Without a main sheet to attach, the prompt still points at it.
    /// </summary>
    public static string ComposeOutfit(Storyboard storyboard, CharacterSheet sheet, CharacterVariant variant,
        IReadOnlyList<ReferenceImageName>? references, IReadOnlyList<string>? extraPromptLines)
    {
        var attached = references is { Count: > 0 }
            ? string.Join(" and ", references.Select(reference => $"the attached {reference.Label} ({reference.FileName})"))
            : "the attached main sheet";

        var lines = new List<string>
        {
            $"A character sheet of the character in {attached}, in another outfit.",
            "The same three panels side by side on a plain gray background: full body from the front, headless; "
                + "full body from the back; chest-up close-up of the face from the front.",
            "Keep their face, hair, build and proportions exactly as the main sheet shows them; change only the clothes.",
        };
        if (!string.IsNullOrWhiteSpace(variant.Outfit))
        {
            lines.Add("The outfit: " + EndSentence(variant.Outfit.Trim()));
        }
        if (CharacterAccentSentence.Of(sheet.Accent, Who) is { } accent)
        {
            lines.Add(accent);
        }

        return Join(storyboard, [Lines(lines)], extraPromptLines);
    }

    /// <summary>
    /// The house style first, then the blocks, then the project's extra lines, each block apart;
    /// empty blocks are left out.
    /// </summary>
    internal static string Join(Storyboard storyboard, IEnumerable<string> blocks, IReadOnlyList<string>? extraPromptLines) =>
        string.Join("\n\n", blocks
            .Prepend(storyboard.BasePrompt.Style.Trim())
            .Append(Lines((extraPromptLines ?? []).Select(line => line.Trim())))
            .Where(block => block.Length > 0));

    /// <summary>The non-blank lines, one to a line.</summary>
    private static string Lines(IEnumerable<string> lines) =>
        string.Join("\n", lines.Where(line => line.Length > 0));

    /// <summary>The Look and the accent that give a new character drawn after another's image, one to a line.</summary>
    internal static string NewCharacter(CharacterSheet sheet)
    {
        var person = new List<string>();
        if (!string.IsNullOrWhiteSpace(sheet.Look))
        {
            person.Add("The new character: " + EndSentence(sheet.Look.Trim()));
        }
        if (CharacterAccentSentence.Of(sheet.Accent, "The new character") is { } accent)
        {
            person.Add(accent);
        }
        return string.Join("\n", person);
    }

    /// <summary>
    /// Attaches the style reference where the Base prompt has a house style to go with it, and
    /// answers the line that points at it while its file is on disk; otherwise "".
    /// </summary>
    internal static string StyleReferenceLine(Storyboard storyboard, IReadOnlyCollection<MediaItem> rows,
        List<PromptAttachment> attachments)
    {
        if (!IsStyled(storyboard.BasePrompt) || storyboard.BasePrompt.StyleReferenceMediaItemID is not { } styleID)
        {
            return "";
        }
        var reference = FixUpPromptComposer.Attachment(rows, styleID, "style reference",
            PromptAttachmentKind.BaseReferenceImage, storyboard._id);
        attachments.Add(reference);
        // The prompt only points at a reference that goes with it.
        return reference.IsOnDisk ? $"Match the drawing style of the attached style reference ({reference.FileName})." : "";
    }
}
