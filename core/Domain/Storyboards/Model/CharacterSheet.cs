using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// A person in the storyboard's cast: the three-panel sheet that pins down how they look, the
/// starter image the sheet may be drawn from, and their outfits.
/// </summary>
public sealed class CharacterSheet : PersistableEntityMinimal
{
    /// <summary>What the character is called.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// The short name prompts and captions call the character by, such as "hero", so a prompt can
    /// point at one person among several.
    /// </summary>
    public string FriendlyID { get; set; } = "";

    /// <summary>The character's story notes: who they are in the story. Never sent to the image tool.</summary>
    public string Description { get; set; } = "";

    /// <summary>How the character looks, in the writer's words: what the sheet is drawn from.</summary>
    public string Look { get; set; } = "";

    /// <summary>The character's accent colour and where it goes; null until one is set.</summary>
    public CharacterAccent? Accent { get; set; }

    /// <summary>The prompt the three-panel sheet is made from.</summary>
    public string PanelPrompt { get; set; } = "";

    /// <summary>The three-panel sheet image, where one is linked.</summary>
    public Guid? ReferenceMediaItemID { get; set; }

    /// <summary>What the texts read when the sheet image was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }

    /// <summary>The picture the sheet is drawn from, where one is chosen.</summary>
    public Guid? StarterMediaItemID { get; set; }

    /// <summary>
    /// The other character whose sheet image guides this sheet's drawing style and layout, where
    /// one is chosen instead of drawing from the Look text alone; that sheet is not changed.
    /// </summary>
    public Guid? SheetSourceCharacterSheetID { get; set; }

    /// <summary>The character's outfits, each with its own picture.</summary>
    public List<CharacterVariant> Variants { get; set; } = [];
}

/// <summary>One outfit of a character, with the picture of them wearing it.</summary>
public sealed class CharacterVariant : PersistableEntityMinimal
{
    /// <summary>What the outfit is, in a few words.</summary>
    public string Outfit { get; set; } = "";

    /// <summary>The prompt the outfit's picture is made from.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The outfit's picture, where one is linked.</summary>
    public Guid? MediaItemID { get; set; }

    /// <summary>What the texts read when the outfit's picture was made or last checked; null until stamped.</summary>
    public PictureStamp? PictureStamp { get; set; }
}
