namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>How much the agent does on its own with a storyboard's shots, from asking before each spend up.</summary>
public enum AutomationLevel
{
    /// <summary>One thing per request, asking before each spend.</summary>
    Manual,

    /// <summary>Drafts on its own up to the draft cap, then asks before making a shot full.</summary>
    Assisted,

    /// <summary>A whole shot on its own, within a credit budget.</summary>
    ShotAutopilot,

    /// <summary>The whole film on its own, within a credit budget.</summary>
    FilmAutopilot,
}

/// <summary>What each automation level is called, and which of them can be chosen yet.</summary>
public static class AutomationLevels
{
    /// <summary>
    /// Whether the level can be chosen. Manual and Assisted work today; the autopilots are named
    /// but coming in a future update.
    /// </summary>
    public static bool IsAvailable(AutomationLevel level) =>
        level is AutomationLevel.Manual or AutomationLevel.Assisted;

    /// <summary>The level's name as the automation level select shows it.</summary>
    public static string Label(AutomationLevel level) => level switch
    {
        AutomationLevel.Assisted => "Assisted",
        AutomationLevel.ShotAutopilot => "Shot autopilot",
        AutomationLevel.FilmAutopilot => "Film autopilot",
        _ => "Manual",
    };
}
