using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The base prompt: the composed string that leads every image prompt, its
/// fields, and the composed block beside them.
///
/// The composed block reads the storyboard for the colour rule's line, so
/// the line in the block is the line the prompt will end up carrying.
/// </summary>
public partial class BasePromptEditor : BlurCommitEditor
{
    /// <summary>
    /// The base prompt whose fields are being edited.
    /// </summary>
    [Parameter, EditorRequired] public BasePrompt Prompt { get; set; } = null!;

    /// <summary>
    /// The storyboard whose state decides the colour rule's line. May be
    /// null, in which case no colour rule line is composed.
    /// </summary>
    [Parameter] public Storyboard? Storyboard { get; set; }

    /// <summary>
    /// The owner picks and clears the image. This editor never writes StyleReferenceMediaItemID
    /// itself.
    /// </summary>
    [Parameter] public EventCallback OnPickStyleReference { get; set; }
    [Parameter] public EventCallback OnClearStyleReference { get; set; }

    /// <summary>
    /// The workspace, whose extra prompt lines are composed into the block.
    /// </summary>
    [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }

    /// <summary>
    /// Whose rendering this is, named in the prose around the block. "storyboard"
    /// by default.
    /// </summary>
    [Parameter] public string Noun { get; set; } = "storyboard";

    /// <summary>
    /// Id of the element this editor's Headroom input gets.
    /// </summary>
    public const string HeadroomID = "bp-headroom";

    /// <summary>
    /// Id of the inline error beside the Headroom input, in the section's
    /// own naming like every other id here.
    /// </summary>
    public const string HeadroomErrorID = "bp-headroom-error";

    /// <summary>
    /// The Headroom field's plain-English hint: what it does and that 0 is
    /// off.
    /// </summary>
    public const string HeadroomHint =
        "Each generation is asked for this much more than the card's seconds, "
        + "so the shot can be trimmed to the voice. 0 turns it off.";

    /// <summary>
    /// Id of the Headroom hint paragraph, so the input can point its
    /// aria-describedby at it alongside the error.
    /// </summary>
    const string HeadroomHintID = "bp-headroom-hint";

    /// <summary>
    /// Keys the style reference's button ids: "pick" while none is attached,
    /// "change" while one is.
    /// </summary>
    public const string StyleReferencePrefix = "bp-style-";

    /// <summary>
    /// The id prefix handed to the More toggle.
    /// </summary>
    public const string MorePrefix = "bp-more";

    /// <summary>
    /// The Video made with field's element id, so its label names the right
    /// input.
    /// </summary>
    public const string VideoMadeWithID = "bp-video-made-with";

    /// <summary>
    /// The "Move to Style" button's element id.
    /// </summary>
    public const string MoveToStyleID = "bp-move-to-style";

    /// <summary>
    /// The "Move to Style" offer's element id, so the Subject field's
    /// aria-describedby names it only while it is on screen.
    /// </summary>
    const string MoveToStyleOfferID = "bp-subject-style-offer";

    /// <summary>
    /// The colour rule's radio choices: the mode, the input's id, and its label.
    /// </summary>
    private static readonly (ColourRuleMode Mode, string ID, string Label)[] ColourRuleChoices =
    {
        (ColourRuleMode.Automatic, "bp-colour-rule-auto", "Automatic (on while any character has an accent)"),
        (ColourRuleMode.On, "bp-colour-rule-on", "On"),
        (ColourRuleMode.Off, "bp-colour-rule-off", "Off"),
    };

    /// <summary>
    /// Injected by the runtime: moves focus to an element through the
    /// JavaScript facade.
    /// </summary>
    [Inject] VideoProducerScript Script { get; set; } = null!;

    /// <summary>
    /// Every media item the bank holds, so the style reference can be
    /// resolved and the Video made with field's suggestions can list the
    /// tools of the tiles. Empty by default.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; }
        = new Dictionary<Guid, MediaItem>();

    /// <summary>
    /// The value the Headroom box was last painted from, so a render that
    /// merely echoes an edit does not repaint the box over what the person
    /// is typing.
    /// </summary>
    int? _shownHeadroom;

    /// <summary>
    /// What the person has typed in the Headroom box, held where it parses and
    /// where it does not. An invalid value cannot be written into the record,
    /// so the box is bound by hand. Repainted when OnParametersSet sees the
    /// record's value change by any other route.
    /// </summary>
    string _headroomText = "";

    /// <summary>
    /// The message under the Headroom box for a value that does not parse;
    /// null once the text parses. Read on blur too: the person's rejected
    /// text is never left under a box that then shows a different number.
    /// </summary>
    string? _headroomError;

    /// <summary>
    /// The "More" disclosure's state: the toggle component's own IsOpen
    /// parametre, bound two-way. The body (camera control, Headroom,
    /// Negative, colour rule, Video made with) renders only while it is
    /// open.
    /// </summary>
    bool _isMoreOpen;

    /// <summary>
    /// Set when the style reference is being cleared; once the parameter
    /// arrives with a different image, focus is due on the button now on
    /// screen.
    /// </summary>
    bool _isAwaitingStyleChange;

    /// <summary>
    /// The attached image (if any) when clearing it began, so the change's
    /// arrival can be read as a different image, not as some other edit.
    /// </summary>
    Guid? _styleBeforeChange;

    /// <summary>
    /// Whether focus is due on the style reference's button: set when the
    /// change lands, honoured after the next render.
    /// </summary>
    bool _isStyleFocusPending;

    /// <summary>
    /// Whether focus is due on the Style field after "Move to Style".
    /// </summary>
    bool _isStyleTextFocusPending;

    /// <summary>
    /// "Move to Style": moves the subject into the style when the subject
    /// reads as a style. The condition is re-read here, not only at render.
    /// </summary>
    private async Task MoveToStyle()
    {
        // A false return means nothing moved, so there is no focus move and no commit. This guards
        // against a subject that changed after the offer was rendered.
        if (!BasePromptStyle.MoveSubjectToStyle(Prompt)) return;
        // Focus goes to the Style field, which has just received the text.
        _isStyleTextFocusPending = true;
        await Commit();
    }

    /// <summary>
    /// The base prompt composed with the workspace's extra lines, then the
    /// colour rule's line for the storyboard; empty parts are left out.
    /// </summary>
    private string? Composed => string.Join(
        "\n\n",
        new[] {
            BasePromptComposer.Compose(Prompt, Handle?.ExtraPromptLines),
            Storyboard is null ? "" : ColourRules.LineFor(Storyboard),
        }.Where(part => part.Length > 0));

    /// <summary>
    /// The Video made with field's suggestions, from the storyboard and the
    /// media items. An absent storyboard is stood in for by one that holds
    /// only this base prompt.
    /// </summary>
    private IReadOnlyList<string> VideoToolSuggestions =>
        VideoToolNames.Of(Storyboard ?? new Storyboard { BasePrompt = Prompt },
                          MediaByID.Values);

    /// <summary>
    /// Whether the Subject reads like a style: the offer's condition, surfaced
    /// via BasePromptStyle so render and method agree on one definition.
    /// </summary>
    private bool IsMoveToStyleOffered =>
        BasePromptStyle.SubjectLooksLikeStyle(Prompt);

    /// <summary>
    /// The attached style-reference image, resolved and still on disk; null
    /// when none is attached or the file is missing.
    /// </summary>
    private MediaItem? StyleImage =>
        Prompt.StyleReferenceMediaItemID is { } id
        && MediaByID.TryGetValue(id, out var item)
        && !item.IsMissing
            ? item
            : null;

    /// <summary>
    /// Notes a style reference change that was awaited, and repaints the
    /// Headroom box when the record's value changed by another route.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Only a different image ID ends the wait. Any other parameter update leaves it armed.
        if (_isAwaitingStyleChange
            && Prompt.StyleReferenceMediaItemID != _styleBeforeChange)
        {
            _isAwaitingStyleChange = false;
            // Focus itself waits for OnAfterRenderAsync, because the button to focus exists only
            // after the next render.
            _isStyleFocusPending = true;
        }

        // Returns when the record still holds the value last painted, so an edit's echo keeps the
        // person's text and any error. For example, typing "012" stores 12, and the box keeps
        // "012" rather than showing "12". Because _shownHeadroom starts null, the first call
        // always paints.
        if (Prompt.HeadroomPercent == _shownHeadroom) return;

        _shownHeadroom = Prompt.HeadroomPercent;
        // A value arriving by another route replaces any rejected text, so its error goes with it.
        _headroomError = null;
        // Painted in the invariant culture, matching how the typed text is parsed.
        _headroomText = Prompt.HeadroomPercent.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses what the person typed: a valid non-negative whole number is
    /// written to the record and the edit is reported; anything else keeps
    /// the record and says so.
    /// </summary>
    private async Task HeadroomTyped(ChangeEventArgs e)
    {
        // A null value becomes empty text, which fails to parse and shows the error.
        _headroomText = e.Value?.ToString() ?? "";

        // Uses the invariant culture with Integer style, so leading and trailing spaces and a sign
        // are accepted. "-0" passes as 0. Decimals, group separators and anything beyond
        // int.MaxValue fail and are reported.
        if (!int.TryParse(_headroomText, System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out var typed)
            || typed < 0)
        {
            // The message names the value the record keeps.
            _headroomError = "Headroom is a whole number of percent, 0 or more. "
                + $"{Prompt.HeadroomPercent}% is kept.";
            // The record is left untouched and nothing is reported as edited. The error stays
            // until valid text arrives or the box loses focus.
            return;
        }

        _headroomError = null;
        // Records the painted value together with the record, so the echo of this edit is not
        // taken for a change made by another route.
        _shownHeadroom = Prompt.HeadroomPercent = typed;
        await Edited();
    }

    /// <summary>
    /// An invalid box cannot be left showing a number the record never took:
    /// it repaints from the record before the blur's commit.
    /// </summary>
    private Task HeadroomBlurred()
    {
        if (_headroomError is not null)
        {
            // Puts the record's value back in the box, so a rejected entry is not left showing,
            // and its error goes with it.
            _headroomError = null;
            _headroomText = Prompt.HeadroomPercent.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }
        // Runs the blur's commit only after the box has been repainted.
        return Blur();
    }

    /// <summary>
    /// Clears the style reference through the owner, remembering the
    /// attached image so the change's arrival can move focus.
    /// </summary>
    private Task ClearStyleReference()
    {
        // Arms the wait and remembers the image before calling the owner, because the new
        // parameters can arrive while that call is still running.
        _isAwaitingStyleChange = true;
        _styleBeforeChange = Prompt.StyleReferenceMediaItemID;
        return OnClearStyleReference.InvokeAsync();
    }

    /// <summary>
    /// One colour-rule choice, chosen: written to the base prompt and
    /// committed.
    /// </summary>
    private async Task ChooseColourRule(ColourRuleMode mode)
    {
        // The radios have no binding, so the choice is written by hand and committed straight
        // away.
        Prompt.ColourRule = mode;
        await Commit();
    }

    /// <summary>
    /// Two hops: first the Style field after "Move to Style", then the
    /// style reference's button once the change has rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both hops can fall in one pass. Since this one runs first, the style reference's button
        // then takes the focus.
        if (_isStyleTextFocusPending)
        {
            // Clears the flag before awaiting, so a render during the call does not focus a second
            // time.
            _isStyleTextFocusPending = false;
            await Script.Invoke("focusElement", "bp-style");
        }

        if (!_isStyleFocusPending) return;

        _isStyleFocusPending = false;
        // Once cleared, StyleImage is null and focus goes to "bp-style-pick". If another image
        // arrived instead, it goes to "bp-style-change".
        await Script.Invoke("focusElement",
            StyleReferencePrefix + (StyleImage is null ? "pick" : "change"));
    }
}
