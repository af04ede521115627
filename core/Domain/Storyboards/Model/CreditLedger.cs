namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>The credits the agent recorded spending on a film, so a budget can be counted down.</summary>
public sealed class CreditLedger
{
    /// <summary>Each spend as the agent recorded it.</summary>
    public List<CreditSpend> Spends { get; set; } = [];

    /// <summary>The credits spent so far.</summary>
    public int Total => Spends.Sum(spend => spend.Credits);

    /// <summary>What is left of <paramref name="budget"/> after what was spent; below 0 once it is overspent.</summary>
    public int Left(int budget) => budget - Total;
}

/// <summary>One spend the agent recorded: how many credits it cost.</summary>
public sealed class CreditSpend
{
    /// <summary>The credits spent.</summary>
    public int Credits { get; set; }
}

/// <summary>Whether a storyboard's automation may run on the budget it has.</summary>
public static class CreditBudgets
{
    /// <summary>
    /// Why the chosen level cannot run, or null when it can: Shot autopilot and Film autopilot need
    /// a credit budget.
    /// </summary>
    public static string? Refusal(BasePrompt basePrompt) =>
        basePrompt.Level is AutomationLevel.ShotAutopilot or AutomationLevel.FilmAutopilot
        && basePrompt.CreditBudget is null
            ? AutomationLevels.Label(basePrompt.Level) + " needs a credit budget."
            : null;
}
