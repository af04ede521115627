using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// The plan of one video: its keyframes in order, the base prompt every generation starts from,
/// and the file names its prompts have handed out.
/// </summary>
public sealed class Storyboard : PersistableEntityMinimal
{
    /// <summary>What the storyboard is called.</summary>
    public string Title { get; set; } = "";

    /// <summary>The short name people call it by, shown beside its title.</summary>
    public string FriendlyID { get; set; } = "";

    /// <summary>The folder, relative to the files root, that holds the storyboard's media.</summary>
    public string BinFolder { get; set; } = "";

    /// <summary>The shots, each a keyframe.</summary>
    public List<Keyframe> Keyframes { get; set; } = [];

    /// <summary>The scenes' records, in number order; a scene its keyframes name may have none yet.</summary>
    public List<Scene> Scenes { get; set; } = [];

    /// <summary>What every prompt of the storyboard starts from.</summary>
    public BasePrompt BasePrompt { get; set; } = new();

    /// <summary>The cast, each with the sheet that pins down how they look.</summary>
    public List<CharacterSheet> CharacterSheets { get; set; } = [];

    /// <summary>The places the shots are set in.</summary>
    public List<Location> Locations { get; set; } = [];

    /// <summary>The things that appear in the shots.</summary>
    public List<Prop> Props { get; set; } = [];

    /// <summary>The names handed out for results not made yet, one mark for each thing waiting.</summary>
    public List<NextStepMark> NextStepMarks { get; set; } = [];

    /// <summary>Each scene's clip prompt, written in the clip prompt dialog; a scene may have none.</summary>
    public List<ClipPrompt> ClipPrompts { get; set; } = [];

    /// <summary>The credits the agent recorded spending on the film, counted against the base prompt's budget.</summary>
    public CreditLedger CreditLedger { get; set; } = new();

    /// <summary>
    /// The version of the animatic last built from the board, as the agent that builds it numbers
    /// it; null while none has been built.
    /// </summary>
    public int? AnimaticBuiltVersion { get; set; }

    /// <summary>The built animatic version the writer approved; null while none is approved.</summary>
    public int? AnimaticApprovedVersion { get; set; }

    /// <summary>
    /// The shots as they stood when the animatic was approved, in board order, so later edits of
    /// the cut show the approval is out of date; empty while none is approved.
    /// </summary>
    public List<AnimaticShot> AnimaticApprovedCut { get; set; } = [];

    /// <summary>When the store last saved it; the store sets it.</summary>
    public DateTimeOffset DateUpdated { get; set; }

    /// <summary>Who last saved it; the store sets it.</summary>
    public string UpdatedBy { get; set; } = "";

    /// <summary>
    /// The store's count of saves. A save sent with an older number than the stored one is
    /// refused with <see cref="Commands.StoryboardChangedException"/>.
    /// </summary>
    public int Version { get; set; }
}

/// <summary>The look and the generation settings every prompt of a storyboard shares.</summary>
public sealed class BasePrompt
{
    /// <summary>The visual style, written out.</summary>
    public string Style { get; set; } = "";

    /// <summary>The image every generation is shown as the style to follow, where one is chosen.</summary>
    public Guid? StyleReferenceMediaItemID { get; set; }

    /// <summary>Who or what the video is about, written out.</summary>
    public string Subject { get; set; } = "";

    /// <summary>What goes on throughout the video, written out.</summary>
    public string Action { get; set; } = "";

    /// <summary>Where and when the video takes place, written out.</summary>
    public string Setting { get; set; } = "";

    /// <summary>The lighting every place and shot has unless it names its own.</summary>
    public string Lighting { get; set; } = "";

    /// <summary>The mood every place and shot has unless it names its own.</summary>
    public string Mood { get; set; } = "";

    /// <summary>The camera the shots are framed and moved with by default.</summary>
    public CameraControl CameraControl { get; set; } = new();

    /// <summary>What the image must not contain.</summary>
    public string Negative { get; set; } = "";

    /// <summary>
    /// Whether the prompts ask for nothing else in the frame to be strongly coloured, so the
    /// characters' accent colours stand out.
    /// </summary>
    public ColourRuleMode ColourRule { get; set; }

    /// <summary>The video tool the shots are made with, unless a shot names its own.</summary>
    public string VideoMadeWith { get; set; } = "";

    /// <summary>
    /// How much longer than a shot's seconds each generation is asked for, in percent, so the shot
    /// can be trimmed to the voice. 0 turns it off.
    /// </summary>
    public int HeadroomPercent { get; set; }

    /// <summary>
    /// How much the agent does on its own: one thing per request, or drafts within
    /// <see cref="MaxDrafts"/> and more.
    /// </summary>
    public AutomationLevel Level { get; set; }

    /// <summary>
    /// Whether the agent makes drafts on its own, within <see cref="MaxDrafts"/>: any level above
    /// Manual. Turning it on from Manual sets Assisted; turning it off sets Manual.
    /// </summary>
    public bool AutomaticMode
    {
        get => Level != AutomationLevel.Manual;
        set => Level = !value ? AutomationLevel.Manual
            : Level == AutomationLevel.Manual ? AutomationLevel.Assisted
            : Level;
    }

    /// <summary>The most credits the agent may spend on the film; null for no budget.</summary>
    public int? CreditBudget { get; set; }

    /// <summary>How many draft rounds automatic mode makes of a shot at most.</summary>
    public int MaxDrafts { get; set; } = 1;

    /// <summary>How many takes of each draft are made at once.</summary>
    public int TakesPerDraft { get; set; } = 1;
}

/// <summary>The camera settings of a base prompt: each one written out, blank for none.</summary>
public sealed class CameraControl
{
    /// <summary>How large the subject sits in frame, such as "Medium shot".</summary>
    public string ShotType { get; set; } = "";

    /// <summary>Where the camera looks from, such as "Eye level".</summary>
    public string Angle { get; set; } = "";

    /// <summary>How the camera moves, such as "Slow push in".</summary>
    public string Movement { get; set; } = "";

    /// <summary>The lens, such as "35mm".</summary>
    public string Lens { get; set; } = "";
}

/// <summary>When the prompts carry the colour rule's line.</summary>
public enum ColourRuleMode
{
    /// <summary>On while any character has an accent colour, off otherwise.</summary>
    Automatic,

    /// <summary>Always on.</summary>
    On,

    /// <summary>Always off.</summary>
    Off,
}
