/*
 * A Blazor component renders the automation settings of the storyboard held by a workspace handle:
 * a level select, inputs for max drafts, takes per draft and credit budget, a spent and left
 * readout, and error alerts. Each edit is checked as it arrives and, when valid, written through
 * Save, which marks the handle's automatic-mode save as unconfirmed before asking it to change and
 * save the storyboard. OnParametersSet attaches to the handle's Changed event, and each change
 * copies the stored values back into the fields unless they already match what was last shown. Raw
 * typed text is kept apart from stored values, so a rejected entry stays visible with its message
 * until the field loses focus.
 */
using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

public class
    AutomaticModeControl
    :
    ComponentBase,
    IDisposable
{
    /// <summary>
    /// Last stored max-drafts value copied into the field. It starts null, which never equals an
    /// int, so the first ShowStoredMaxDrafts always fills the field.
    /// </summary>
    private int? _shownMaxDrafts;
    private string? _maxDraftsError;
    /// <summary>
    /// Last stored takes-per-draft value copied into the field. It is null until the first copy,
    /// like _shownMaxDrafts.
    /// </summary>
    private int? _shownTakesPerDraft;
    private string? _takesPerDraftError;
    /// <summary>
    /// Last stored credit budget shown. Null is a real value here, meaning no budget.
    /// </summary>
    private int? _shownCreditBudget;
    /// <summary>
    /// Tells "never shown" apart from "shown as no budget", which a null _shownCreditBudget alone
    /// cannot.
    /// </summary>
    private bool _creditBudgetShown;
    private string? _creditBudgetError;
    /// <summary>
    /// The handle that OnHandleChanged is attached to. It is kept apart from Handle so the old
    /// handle can be detached when the parameter moves to a new one.
    /// </summary>
    private StoryboardWorkspaceHandle? _subscribed;
    /// <summary>
    /// Stays null when no IImagePromptSender is registered, and AgentShortName then falls back to
    /// "the agent".
    /// </summary>
    private IImagePromptSender? _sender;
    /// <summary>
    /// Raw field texts bound as the inputs' values. They may hold text that differs from the stored
    /// setting while an error is shown.
    /// </summary>
    private string _maxDraftsText = "";
    private string _takesPerDraftText = "";
    private string _creditBudgetText = "";

    /// The Work area's class while automation is in force.
    public const string ChatClass = "vp-chat-automatic-mode";

    /// <summary>
    /// Renders nothing while Handle or its storyboard is null. Sequence numbers are literal
    /// constants in source order, which Blazor's diffing relies on; the option elements in the loop
    /// reuse 18 to 22 on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var storyboard =
            Handle?.Storyboard;
        if (storyboard is not null)
        {
            // Computed once per render. A non-null string marks the budget input invalid and adds
            // its own alert, apart from any typing error.
            var budgetRefusal =
                CreditBudgets.Refusal(
                    storyboard.BasePrompt);
            /* The automation level, the draft cap and, from Assisted,
               the credit budget. */
            __builder.OpenElement(0, "span");
            // Class is appended after a space only when it is non-empty, so a null or empty Class
            // leaves just the base class.
            __builder.AddAttribute(1, "class", "vp-shot-clip-auto" + (string.IsNullOrEmpty(Class) ? "" : " " + Class));
            __builder.AddAttribute(2, "role", "group");
            __builder.AddAttribute(3, "aria-label", "Automation level");
            // Exposes the mode and the level marker as data attributes, so markup and styles can
            // react without parsing text.
            __builder.AddAttribute(4, "data-automatic-mode", storyboard.BasePrompt.AutomaticMode ? "on" : "off");
            __builder.AddAttribute(5, "data-automation-level", LevelMarker(storyboard.BasePrompt.Level));
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "vp-shot-clip-max-drafts vp-shot-clip-level");
            __builder.OpenElement(8, "label");
            __builder.AddAttribute(9, "for", AutomationLevelID(IDPrefix));
            __builder.AddContent(10, "Automation level");
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n            ");
            __builder.OpenElement(12, "select");
            __builder.AddAttribute(13, "id", AutomationLevelID(IDPrefix));
            __builder.AddAttribute(14, "class", "vp-input");
            __builder.AddAttribute(15, "title", LevelTooltip(storyboard));
            // The value is the enum name, matching each option's level.ToString(), so LevelChanged
            // can parse it back with Enum.TryParse.
            __builder.AddAttribute(16, "value", storyboard.BasePrompt.Level.ToString());
            __builder.AddAttribute(17, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, LevelChanged));
            // Every enum member gets an option. Unavailable ones are still listed, but disabled,
            // with a title and "coming" text.
            foreach (var level in Levels)
            {
                var available =
                    AutomationLevels.IsAvailable(level);
                __builder.OpenElement(18, "option");
                __builder.AddAttribute(19, "value", level.ToString());
                __builder.AddAttribute(20, "disabled", !available);
                // A null title makes Blazor omit the attribute, so available options carry no
                // tooltip.
                __builder.AddAttribute(21, "title", available ? null : ComingTitle(level));
                __builder.AddContent(22, available ? AutomationLevels.Label(level) : ComingOptionText(level));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n        ");
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "class", "vp-shot-clip-max-drafts");
            __builder.OpenElement(26, "label");
            __builder.AddAttribute(27, "for", MaxDraftsID(IDPrefix));
            __builder.AddAttribute(28, "title", MaxDraftsTooltip);
            __builder.AddContent(29, "Max drafts");
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\n            ");
            __builder.OpenElement(31, "input");
            __builder.AddAttribute(32, "id", MaxDraftsID(IDPrefix));
            __builder.AddAttribute(33, "class", "vp-input");
            __builder.AddAttribute(34, "type", "number");
            // Min 1 and max 10 match the range MaxDraftsTyped enforces. The browser does not stop
            // these values from being typed, so the handler checks again.
            __builder.AddAttribute(35, "min", 1);
            __builder.AddAttribute(36, "max", 10);
            __builder.AddAttribute(37, "step", "1");
            __builder.AddAttribute(38, "inputmode", "numeric");
            // A null value makes Blazor drop the attribute. aria-describedby names the error span,
            // which is rendered further down only while the error exists, so the id always points
            // at a real element.
            __builder.AddAttribute(39, "aria-invalid", (_maxDraftsError is null) ? null : "true");
            __builder.AddAttribute(40, "aria-describedby", (_maxDraftsError is null) ? null : MaxDraftsErrorID(IDPrefix));
            // Bound to the raw text rather than the stored number, so a rejected entry stays on
            // screen.
            __builder.AddAttribute(41, "value", _maxDraftsText);
            // oninput fires on each keystroke, so each valid prefix is saved. For example, typing
            // "10" saves 1, then 10.
            __builder.AddAttribute(42, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, MaxDraftsTyped));
            // Leaving the field puts the stored value back if the text was rejected.
            __builder.AddAttribute(43, "onblur", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, MaxDraftsBlurred));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\n        ");
            __builder.OpenElement(45, "span");
            __builder.AddAttribute(46, "class", "vp-shot-clip-max-drafts");
            __builder.OpenElement(47, "label");
            __builder.AddAttribute(48, "for", TakesPerDraftID(IDPrefix));
            __builder.AddAttribute(49, "title", TakesPerDraftTooltip);
            __builder.AddContent(50, "Takes per draft");
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\n            ");
            __builder.OpenElement(52, "input");
            __builder.AddAttribute(53, "id", TakesPerDraftID(IDPrefix));
            __builder.AddAttribute(54, "class", "vp-input");
            __builder.AddAttribute(55, "type", "number");
            __builder.AddAttribute(56, "title", TakesPerDraftTooltip);
            __builder.AddAttribute(57, "min", 1);
            // Max 3 matches the range TakesPerDraftTyped accepts.
            __builder.AddAttribute(58, "max", 3);
            __builder.AddAttribute(59, "step", "1");
            __builder.AddAttribute(60, "inputmode", "numeric");
            __builder.AddAttribute(61, "aria-invalid", (_takesPerDraftError is null) ? null : "true");
            __builder.AddAttribute(62, "aria-describedby", (_takesPerDraftError is null) ? null : TakesPerDraftErrorID(IDPrefix));
            __builder.AddAttribute(63, "value", _takesPerDraftText);
            __builder.AddAttribute(64, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, TakesPerDraftTyped));
            __builder.AddAttribute(65, "onblur", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, TakesPerDraftBlurred));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(66, "\n        ");
            __builder.OpenElement(67, "span");
            __builder.AddAttribute(68, "class", "vp-shot-clip-max-drafts vp-shot-clip-budget");
            __builder.OpenElement(69, "label");
            __builder.AddAttribute(70, "for", CreditBudgetID(IDPrefix));
            __builder.AddAttribute(71, "title", CreditBudgetTooltip);
            __builder.AddContent(72, "Credit budget");
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\n            ");
            __builder.OpenElement(74, "input");
            __builder.AddAttribute(75, "id", CreditBudgetID(IDPrefix));
            __builder.AddAttribute(76, "class", "vp-input");
            __builder.AddAttribute(77, "type", "number");
            __builder.AddAttribute(78, "title", CreditBudgetTooltip);
            // No max is set, since the budget has only a lower bound of 1 in CreditBudgetTyped.
            __builder.AddAttribute(79, "min", "1");
            __builder.AddAttribute(80, "step", "1");
            __builder.AddAttribute(81, "inputmode", "numeric");
            // Invalid when either the typed text was rejected or the storyboard's budget is
            // refused for the current settings.
            __builder.AddAttribute(82, "aria-invalid", ((_creditBudgetError is not null) || (budgetRefusal is not null)) ? "true" : null);
            __builder.AddAttribute(83, "aria-describedby", BudgetDescribedBy(budgetRefusal));
            __builder.AddAttribute(84, "value", _creditBudgetText);
            __builder.AddAttribute(85, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, CreditBudgetTyped));
            __builder.AddAttribute(86, "onblur", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, CreditBudgetBlurred));
            __builder.CloseElement();
            __builder.CloseElement();
            // The readout appears only when a budget is stored. It shows the ledger's Total and
            // what Left reports against that budget.
            if (storyboard.BasePrompt.CreditBudget is int budgetForView)
            {
                __builder.OpenElement(87, "span");
                __builder.AddAttribute(88, "id", CreditSpentID(IDPrefix));
                __builder.AddAttribute(89, "class", "vp-shot-credit-spent");
                __builder.AddAttribute(90, "data-credit-spent", storyboard.CreditLedger.Total);
                __builder.AddAttribute(91, "data-credit-left", storyboard.CreditLedger.Left(budgetForView));
                __builder.AddContent(92, "spent ");
                __builder.AddContent(93, storyboard.CreditLedger.Total);
                __builder.AddMarkupContent(94, " · left ");
                __builder.AddContent(95, storyboard.CreditLedger.Left(budgetForView));
                __builder.CloseElement();
            }
            // The alert spans follow in the same order their ids are referenced above, and each
            // renders only when its message is non-null.
            if (_creditBudgetError is not null)
            {
                __builder.OpenElement(96, "span");
                __builder.AddAttribute(97, "id", CreditBudgetErrorID(IDPrefix));
                __builder.AddAttribute(98, "class", "vp-form-error");
                __builder.AddAttribute(99, "role", "alert");
                __builder.AddContent(100, _creditBudgetError);
                __builder.CloseElement();
            }
            if (budgetRefusal is not null)
            {
                __builder.OpenElement(101, "span");
                __builder.AddAttribute(102, "id", CreditBudgetRefusalID(IDPrefix));
                __builder.AddAttribute(103, "class", "vp-form-error");
                __builder.AddAttribute(104, "role", "alert");
                __builder.AddContent(105, budgetRefusal);
                __builder.CloseElement();
            }
            if (_maxDraftsError is not null)
            {
                __builder.OpenElement(106, "span");
                __builder.AddAttribute(107, "id", MaxDraftsErrorID(IDPrefix));
                __builder.AddAttribute(108, "class", "vp-form-error");
                __builder.AddAttribute(109, "role", "alert");
                __builder.AddContent(110, _maxDraftsError);
                __builder.CloseElement();
            }
            if (_takesPerDraftError is not null)
            {
                __builder.OpenElement(111, "span");
                __builder.AddAttribute(112, "id", TakesPerDraftErrorID(IDPrefix));
                __builder.AddAttribute(113, "class", "vp-form-error");
                __builder.AddAttribute(114, "role", "alert");
                __builder.AddContent(115, _takesPerDraftError);
                __builder.CloseElement();
            }
            // Read once, because SaveFailure recomputes its pattern match on each access.
            var saveFailure =
                SaveFailure;
            if (saveFailure is not null)
            {
                __builder.OpenElement(116, "span");
                __builder.AddAttribute(117, "id", SaveErrorID(IDPrefix));
                __builder.AddAttribute(118, "class", "vp-form-error");
                __builder.AddAttribute(119, "role", "alert");
                __builder.AddContent(120, saveFailure);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Used once, in OnInitialized, to look up the optional prompt sender.
    /// </summary>
    [Inject]
    private IServiceProvider Provider { get; set; } = default!;

    [Parameter, EditorRequired]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    /// True when this control shows a failed save of its settings.
    /// It does while you are on this tab.
    [Parameter]
    public bool ShowsSaveProblem { get; set; }

    /// <summary>
    /// Every element id is built from this prefix, so two instances on one page need different
    /// prefixes to keep label targets and aria references unique.
    /// </summary>
    [Parameter, EditorRequired]
    public string IDPrefix { get; set; } = "";

    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// The id helpers are public and static, so they give the same id for a prefix without needing
    /// an instance.
    /// </summary>
    public static string AutomationLevelID(string prefix) =>
        prefix + "-automation-level";

    public static string MaxDraftsID(string prefix) =>
        prefix + "-max-drafts";

    public static string MaxDraftsErrorID(string prefix) =>
        prefix + "-max-drafts-error";

    public static string TakesPerDraftID(string prefix) =>
        prefix + "-takes-per-draft";

    public static string TakesPerDraftErrorID(string prefix) =>
        prefix + "-takes-per-draft-error";

    public static string CreditBudgetID(string prefix) =>
        prefix + "-credit-budget";

    public static string CreditBudgetErrorID(string prefix) =>
        prefix + "-credit-budget-error";

    public static string CreditBudgetRefusalID(string prefix) =>
        prefix + "-credit-budget-refusal";

    public static string CreditSpentID(string prefix) =>
        prefix + "-credit-spent";

    public static string SaveErrorID(string prefix) =>
        prefix + "-automatic-mode-save-error";

    /// The short name of the agent on the other end of the box.
    private string AgentShortName =>
        _sender?.ShortName ?? "the agent";

    /// The save failure to show while on this tab, if the first save failed.
    private string? SaveFailure
    {
        // Shows only when the parameter asks for it, the handle has an unconfirmed automatic-mode
        // save, its state is Error and the problem text is non-empty. For example, a problem of
        // "timeout" yields "Automation settings didn't save: timeout.".
        get
        {
            if (
                ShowsSaveProblem &&
                Handle is
                {
                    HasUnconfirmedAutomaticModeSave: true,
                    SaveState: SaveState.Error,
                }
                and { SaveProblem: { Length: > 0, } problem })
            {
                return "Automation settings didn't " + "save: " + problem + ".";
            }
            return null;
        }
    }

    /// The CSS marker for an automation level.
    public static string LevelMarker(AutomationLevel level) =>
        level switch
        {
            AutomationLevel.Manual => "manual",
            AutomationLevel.Assisted => "assisted",
            AutomationLevel.ShotAutopilot => "shot-autopilot",
            AutomationLevel.FilmAutopilot => "film-autopilot",
            _ => "manual",
        };

    /// States why another automation level is choice but not behaviour.
    public static string ComingTitle(AutomationLevel level) =>
        AutomationLevels.Label(level) + " is coming in a future update.";

    /// Keeps the unavailable level visible without making it submit a setting.
    public static string ComingOptionText(AutomationLevel level) =>
        AutomationLevels.Label(level) + " — coming in a future update";

    /// Says what each medium level asks of the agent in plain words.
    private string LevelTooltip(
        Storyboard storyboard) =>
        storyboard.BasePrompt.Level switch
        {
            AutomationLevel.Manual =>
                AgentShortName +
                    " does one thing per request and asks before each spend.",
            AutomationLevel.Assisted =>
                AgentShortName +
                    " makes up to " +
                    storyboard.BasePrompt.MaxDrafts +
                    " drafts on his own, fixing major faults, " +
                    "then asks before making it 1080p.",
            _ => ComingTitle(storyboard.BasePrompt.Level),
        };

    /// Explains the settings.
    private string MaxDraftsTooltip =>
        AgentShortName + " uses this from Assisted up.";

    private string TakesPerDraftTooltip =>
        AgentShortName +
            " makes this many takes of each draft at once, " +
            "and each round costs that many times the credits.";

    private string CreditBudgetTooltip =>
        "The most credits " +
            AgentShortName +
            " may spend on this film, " +
            "counted from what he records. Shot autopilot and " +
            "Film autopilot need one; empty is no budget.";

    /// Which message the field points at: the input's own, the level's, or none.
    private string? BudgetDescribedBy(string? refusal)
    {
        if (_creditBudgetError is not null)
        {
            return CreditBudgetErrorID(IDPrefix);
        }
        if (refusal is not null)
        {
            return CreditBudgetRefusalID(IDPrefix);
        }
        return null;
    }

    /// <summary>
    /// Resolved with GetService and an as-cast, so a missing registration leaves _sender null
    /// instead of throwing.
    /// </summary>
    protected override void OnInitialized()
    {
        _sender =
            Provider.GetService(
                typeof(IImagePromptSender)) as IImagePromptSender;
    }

    /// <summary>
    /// Compares by reference so a re-render with the same handle does not attach a second handler.
    /// The old handle is detached before the new one is attached.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(Handle, _subscribed))
        {
            if (_subscribed is not null)
            {
                _subscribed.Changed -= OnHandleChanged;
            }
            _subscribed = Handle;
            if (Handle is not null)
            {
                Handle.Changed += OnHandleChanged;
            }
        }

        // Runs on every parameter set. The shown-value checks inside leave typed text alone unless
        // the stored value differs from the one last shown.
        ShowStoredMaxDrafts();
        ShowStoredTakesPerDraft();
        ShowStoredCreditBudget();
    }

    /// Something outside this control changed the storyboard, most likely a
    /// save that failed and kept the unsaved one, or another tab's save.
    private void OnHandleChanged() =>
        InvokeAsync(() =>
        {
            ShowStoredMaxDrafts();
            ShowStoredTakesPerDraft();
            ShowStoredCreditBudget();
            StateHasChanged();
        });

    /// Puts the stored budget on screen when somebody else changed it.
    private void ShowStoredCreditBudget()
    {
        // Returns early when the stored budget matches what was last shown, which keeps a rejected
        // entry like "abc" and its error on screen. Otherwise the stored value replaces the text
        // and clears the error; a stored 50 changing to null empties the field.
        var storyboard = Handle?.Storyboard;
        if (storyboard is null)
        {
            return;
        }
        var shown = storyboard.BasePrompt.CreditBudget;
        if (_creditBudgetShown && shown == _shownCreditBudget)
        {
            return;
        }
        _creditBudgetShown = true;
        _shownCreditBudget = shown;
        _creditBudgetError = null;
        _creditBudgetText =
            shown?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    /// Saves at once when the field reads as a budget, else keeps the old one.
    private async Task CreditBudgetTyped(ChangeEventArgs e)
    {
        // Blank or whitespace text means no budget and saves null. NumberStyles.Integer accepts
        // surrounding spaces and a sign, so " 5 " saves 5, while "0", "-5" or "abc" is rejected.
        _creditBudgetText = e.Value?.ToString() ?? "";
        int? budget = null;
        if (!string.IsNullOrWhiteSpace(_creditBudgetText))
        {
            if (
                !int.TryParse(
                    _creditBudgetText,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var value) ||
                value < 1)
            {
                // The message names the value that stays stored. With 200 stored, typing "0" gives
                // "… or empty for none. 200 is kept."; with no budget stored, it ends "No budget
                // is kept.".
                _creditBudgetError =
                    "The credit budget is a whole number of credits above 0, " +
                        "or empty for none. " +
                        (Handle?.Storyboard?.BasePrompt.CreditBudget is int keep
                            ? keep.ToString(CultureInfo.InvariantCulture)
                            : "No budget") +
                        " is kept.";
                return;
            }
            budget = value;
        }
        _creditBudgetError = null;
        // Updated before saving, so a later ShowStoredCreditBudget that sees this same stored
        // value leaves the typed text in place.
        _shownCreditBudget = budget;
        _creditBudgetShown = true;
        await
            Save(storyboard =>
                storyboard.BasePrompt.CreditBudget = budget);
    }

    /// Puts back what the field can actually say once you leave it.
    private void CreditBudgetBlurred()
    {
        // Acts only when the text was rejected. The field then shows the stored budget again, or
        // nothing for no budget.
        if (_creditBudgetError is null ||
            Handle?.Storyboard is not { } storyboard)
        {
            return;
        }
        _creditBudgetError = null;
        _creditBudgetText =
            storyboard.BasePrompt.CreditBudget?.ToString(
                CultureInfo.InvariantCulture) ??
                "";
    }

    /// Puts the stored takes per draft on screen when somebody else changed it.
    private void ShowStoredTakesPerDraft()
    {
        // TakesPerDraft is an int compared with an int?, so the null start value never matches and
        // the first call always fills the field.
        var storyboard = Handle?.Storyboard;
        if (
            storyboard is null ||
            storyboard.BasePrompt.TakesPerDraft == _shownTakesPerDraft)
        {
            return;
        }
        _shownTakesPerDraft =
            storyboard.BasePrompt.TakesPerDraft;
        _takesPerDraftError = null;
        _takesPerDraftText =
            storyboard.BasePrompt.TakesPerDraft
                .ToString(CultureInfo.InvariantCulture);
    }

    /// Puts the stored cap on screen when somebody else changed it.
    private void ShowStoredMaxDrafts()
    {
        // Same pattern as ShowStoredTakesPerDraft, applied to the draft cap.
        var storyboard = Handle?.Storyboard;
        if (
            storyboard is null ||
            storyboard.BasePrompt.MaxDrafts == _shownMaxDrafts)
        {
            return;
        }
        _shownMaxDrafts =
            storyboard.BasePrompt.MaxDrafts;
        _maxDraftsError = null;
        _maxDraftsText =
            storyboard.BasePrompt.MaxDrafts
                .ToString(CultureInfo.InvariantCulture);
    }

    /// Saves at once. A <select> has no button to submit by.
    private Task LevelChanged(ChangeEventArgs e)
    {
        // Enum.TryParse also accepts numeric strings such as "7", which may give an undefined
        // value, so IsDefined is checked too. IsAvailable refuses a disabled level even if its
        // value arrives, and a null value fails the parse. In each of these cases nothing is
        // saved.
        if (
            !Enum.TryParse(
                e.Value?.ToString(),
                out AutomationLevel level) ||
            !Enum.IsDefined(level) ||
            !AutomationLevels.IsAvailable(level))
        {
            return Task.CompletedTask;
        }

        return
            Save(storyboard =>
                storyboard.BasePrompt.Level = level);
    }

    /// Saves a cap while it is typed, because a number field has no submit
    /// button and press-Enter is a keyboard idiom, not an interface one.
    ///
    /// Nothing is written for text that is not a whole number in 1-10 — the
    /// message says what happens to the old one. A blank field is not zero.
    private async Task MaxDraftsTyped(ChangeEventArgs e)
    {
        // Blank text fails int.TryParse and is rejected, unlike the credit budget, where blank
        // means none.
        _maxDraftsText = e.Value?.ToString() ?? "";
        // Falls back to 3 for the message when no storyboard is loaded.
        var keep =
            Handle?.Storyboard?.BasePrompt.MaxDrafts ??
                3;
        if (
            !int.TryParse(
                _maxDraftsText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var drafts) ||
            drafts < 1 ||
            drafts > 10)
        {
            // With 4 stored, typing "11" gives "Max drafts is a whole number from 1 to 10. 4 is
            // kept."
            _maxDraftsError =
                "Max drafts is a whole number from " +
                    1 +
                    " to " +
                    10 +
                    ". " +
                    keep +
                    " is kept.";
            return;
        }

        _maxDraftsError = null;
        // Set before saving, so the next ShowStoredMaxDrafts with the same stored value keeps the
        // typed text.
        _shownMaxDrafts = drafts;
        await Save(storyboard =>
            storyboard.BasePrompt.MaxDrafts = drafts);
    }

    /// Puts back what the field can actually hold once you leave it.
    private void MaxDraftsBlurred()
    {
        // Only a rejected entry is replaced, with the stored cap, when focus leaves.
        if (
            _maxDraftsError is null ||
            Handle?.Storyboard is not { } storyboard)
        {
            return;
        }
        _maxDraftsError = null;
        _maxDraftsText =
            storyboard.BasePrompt.MaxDrafts
                .ToString(CultureInfo.InvariantCulture);
    }

    /// Saves the takes per draft while it is typed.
    private async Task TakesPerDraftTyped(ChangeEventArgs e)
    {
        // Falls back to 1 for the message when no storyboard is loaded.
        _takesPerDraftText = e.Value?.ToString() ?? "";
        var keep =
            Handle?.Storyboard?.BasePrompt.TakesPerDraft ??
                1;
        // Accepts only 1 to 3. For example, "4" with 2 stored gives "… from 1 to 3. 2 is kept."
        // and saves nothing.
        if (
            !int.TryParse(
                _takesPerDraftText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var takes) ||
            takes < 1 ||
            takes > 3)
        {
            _takesPerDraftError =
                "Takes per draft is a whole number from " +
                    1 +
                    " to " +
                    3 +
                    ". " +
                    keep +
                    " is kept.";
            return;
        }

        _takesPerDraftError = null;
        _shownTakesPerDraft = takes;
        await Save(storyboard =>
            storyboard.BasePrompt.TakesPerDraft = takes);
    }

    /// Puts back what the field can actually hold once you leave it.
    private void TakesPerDraftBlurred()
    {
        // Only a rejected entry is replaced, with the stored value, when focus leaves.
        if (
            _takesPerDraftError is null ||
            Handle?.Storyboard is not { } storyboard)
        {
            return;
        }
        _takesPerDraftError = null;
        _takesPerDraftText =
            storyboard.BasePrompt.TakesPerDraft
                .ToString(CultureInfo.InvariantCulture);
    }

    /// Changes a field, then has the box write it.
    private async Task Save(Action<Storyboard> change)
    {
        // Does nothing without a handle. Marking first lets SaveFailure, which needs
        // HasUnconfirmedAutomaticModeSave, show a failure of this save.
        if (Handle is null)
        {
            return;
        }
        Handle.MarkAutomaticModeSaveUnconfirmed();
        await Handle.ChangeAndSave(change);
    }

    /// <summary>
    /// Detaches from the last subscribed handle, so its Changed event no longer calls into this
    /// disposed component.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnHandleChanged;
        }
    }

    /// <summary>
    /// Built once for all instances. GetValues returns members in ascending numeric order, which
    /// sets the order of the options.
    /// </summary>
    private static readonly AutomationLevel[] Levels =
        Enum.GetValues<AutomationLevel>();
}
