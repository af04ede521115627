/*
 * Renders a shot's story fields as inputs whose values come only from parameters, and reports each
 * edit upward instead of storing it. Every keystroke in a story field builds a copy of Fields with
 * one property replaced and hands that whole copy to OnChanged through Change, while notes travel
 * alone as a string on OnNotesChanged. Fields, Notes and IsMoreOpen are never assigned here, so
 * what the next render shows is whatever the parent passes back. Focus loss on the three main
 * textareas goes to OnBlur, and the More panel is only built while IsMoreOpen is true.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The "what happens" half of a shot detail view: the narration, why the
/// shot exists, captions, notes, and a hidden More panel for cues, reference
/// line, and overlay.
/// <para>
/// Presentational; it owns no state. The dialog holds the fields, handles
/// typing and blur, and passes the story back on <see cref="OnChanged"/>.
/// </para>
/// </summary>
public class ShotStory : ComponentBase
{
    /// <summary>The element carrying the warning while narration is missing.</summary>
    public const string NarrationID = "vp-shot-narration";

    /// <summary>The element carrying the warning while the reason is missing.</summary>
    public const string WhyID = "vp-shot-why";

    /// <summary>The element carrying the warning while captions are missing.</summary>
    public const string CaptionsID = "vp-shot-captions";

    /// <summary>The element carrying the hint while notes are missing.</summary>
    public const string NotesID = "vp-shot-notes";

    // The selectable story lines: In order first, then the default line.
    private static readonly StoryLine[] Lines = [.. StoryLines.InOrder,
                                                 default(StoryLine)];
    /// <summary>The shot's own story fields.</summary>
    [Parameter]
    public StoryFields Fields { get; set; } = StoryFields.Empty;

    /// <summary>The shot's notes. Kept apart because one field saves alone.</summary>
    [Parameter]
    public string Notes { get; set; } = "";

    /// <summary>Raised with the whole story whenever a field changes.</summary>
    [Parameter]
    public EventCallback<StoryFields> OnChanged { get; set; }

    /// <summary>Raised once a field loses focus.</summary>
    [Parameter]
    public EventCallback OnBlur { get; set; }

    /// <summary>Raised when the notes change.</summary>
    [Parameter]
    public EventCallback<string> OnNotesChanged { get; set; }

    /// <summary>The scene above this shot, for the line placeholder.</summary>
    [Parameter]
    public int SceneNumber { get; set; }

    /// <summary>The scene above this shot's line, for the placeholder.</summary>
    [Parameter]
    public StoryLine SceneLine { get; set; }

    /// <summary>True while narration is missing, so its warning shows.</summary>
    [Parameter]
    public bool IsNarrationMissing { get; set; }

    /// <summary>True when More is expanded.</summary>
    [Parameter]
    public bool IsMoreOpen { get; set; }

    /// <summary>Raised when More is toggled.</summary>
    [Parameter]
    public EventCallback OnToggleMore { get; set; }

    /// <summary>The placeholder naming the scene line.</summary>
    public static string SameAsScene(int sceneNumber, StoryLine sceneLine) =>
        $"Same as scene {sceneNumber} ({StoryLineNames.For(sceneLine)})";

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames across renders;
    /// the two conditional blocks own their own ranges (2 to 7 and 78 to 137), so showing or hiding
    /// them never shifts the numbers of the fields around them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-shot-section vp-shot-story");

        // The warning paragraph exists only while IsNarrationMissing is true; MetMark is given
        // IsMet false so it renders in its unmet state with the fixed prompt text.
        if (IsNarrationMissing)
        {
            __builder.OpenElement(2, "p");
            __builder.AddAttribute(3, "id", "vp-shot-narration-missing");
            __builder.AddAttribute(4, "class", "vp-hint vp-shot-missing-line");
            __builder.OpenComponent<MetMark>(5);
            __builder.AddComponentParameter(6, "IsMet", false);
            __builder.AddComponentParameter(7, "Text", "Write the narration: an on-camera shot needs it.");
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "vp-field");
        __builder.OpenElement(10, "label");
        // The label's for and the textarea's id both use NarrationID, so clicking the label
        // focuses the field; the Why, Captions and Notes fields repeat this pairing with their own
        // constants.
        __builder.AddAttribute(11, "for", NarrationID);
        __builder.AddContent(12, "Narration");
        __builder.CloseElement();
        __builder.OpenElement(13, "textarea");
        __builder.AddAttribute(14, "id", NarrationID);
        __builder.AddAttribute(15, "class", "vp-input vp-textarea");
        __builder.AddAttribute(16, "rows", "6");
        // This id must match the hint paragraph's id below; renaming either one silently breaks
        // the description link for screen readers.
        __builder.AddAttribute(17, "aria-describedby", "vp-shot-narration-hint");
        __builder.AddAttribute(18, "value", Fields.Narration);
        // The with expression copies the current Fields and replaces only Narration, so the parent
        // always receives a complete story; for example, typing "Hi" while Why holds "Hook" sends
        // Narration "Hi" with Why still "Hook".
        __builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(Fields with { Narration = Text(e) })));
        // Wrapping OnBlur drops the FocusEventArgs, so the parent learns that some field lost
        // focus but not which one.
        __builder.AddAttribute(20, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        __builder.CloseElement();
        __builder.OpenElement(21, "p");
        __builder.AddAttribute(22, "id", "vp-shot-narration-hint");
        __builder.AddAttribute(23, "class", "vp-hint");
        __builder.AddContent(24, "The words heard over this shot.");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "vp-field");
        __builder.OpenElement(27, "label");
        __builder.AddAttribute(28, "for", WhyID);
        __builder.AddContent(29, "Why");
        __builder.CloseElement();
        __builder.OpenElement(30, "textarea");
        __builder.AddAttribute(31, "id", WhyID);
        __builder.AddAttribute(32, "class", "vp-input vp-textarea");
        __builder.AddAttribute(33, "rows", "2");
        __builder.AddAttribute(34, "aria-describedby", "vp-shot-why-hint");
        __builder.AddAttribute(35, "value", Fields.Why);
        // Same copy-and-replace pattern as narration, touching only Why.
        __builder.AddAttribute(36, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(Fields with { Why = Text(e) })));
        __builder.AddAttribute(37, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        __builder.CloseElement();
        __builder.OpenElement(38, "p");
        __builder.AddAttribute(39, "id", "vp-shot-why-hint");
        __builder.AddAttribute(40, "class", "vp-hint");
        __builder.AddContent(41, "What this shot does for the story.");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(42, "div");
        __builder.AddAttribute(43, "class", "vp-field");
        __builder.OpenElement(44, "label");
        __builder.AddAttribute(45, "for", CaptionsID);
        __builder.AddContent(46, "Captions");
        __builder.CloseElement();
        __builder.OpenElement(47, "textarea");
        __builder.AddAttribute(48, "id", CaptionsID);
        __builder.AddAttribute(49, "class", "vp-input vp-textarea");
        __builder.AddAttribute(50, "rows", "3");
        __builder.AddAttribute(51, "aria-describedby", "vp-shot-captions-hint");
        __builder.AddAttribute(52, "value", Fields.Captions);
        // Captions are sent exactly as typed; nothing here splits the text into lines despite the
        // hint.
        __builder.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(Fields with { Captions = Text(e) })));
        __builder.AddAttribute(54, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        __builder.CloseElement();
        __builder.OpenElement(55, "p");
        __builder.AddAttribute(56, "id", "vp-shot-captions-hint");
        __builder.AddAttribute(57, "class", "vp-hint");
        // Only guidance for the user; no line count or format is enforced by this component.
        __builder.AddContent(58, "One caption per line.");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(59, "div");
        __builder.AddAttribute(60, "class", "vp-field");
        __builder.OpenElement(61, "label");
        __builder.AddAttribute(62, "for", NotesID);
        __builder.AddContent(63, "Notes");
        __builder.CloseElement();
        __builder.OpenElement(64, "textarea");
        __builder.AddAttribute(65, "id", NotesID);
        __builder.AddAttribute(66, "class", "vp-input vp-textarea");
        __builder.AddAttribute(67, "rows", "4");
        // The placeholder shows only while Notes is empty; unlike the fields above, notes have no
        // hint paragraph or aria-describedby.
        __builder.AddAttribute(68, "placeholder", "Add notes…");
        __builder.AddAttribute(69, "value", Notes);
        // Notes bypass Change, so editing them neither alters Fields nor raises OnChanged, and no
        // onblur is wired here.
        __builder.AddAttribute(70, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => OnNotesChanged.InvokeAsync(Text(e))));
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(71, "div");
        __builder.AddAttribute(72, "class", "vp-shot-actions vp-shot-actions-end");
        __builder.OpenComponent<ShotMoreButton>(73);
        __builder.AddComponentParameter(74, "ID", "vp-shot-story-more");
        // This value must equal the panel id used below, which is only present in the DOM while
        // the panel is open.
        __builder.AddComponentParameter(75, "ControlsID", "vp-shot-story-more-panel");
        __builder.AddComponentParameter(76, "IsOpen", IsMoreOpen);
        // The click is forwarded unchanged; the panel stays shut until the parent flips IsMoreOpen
        // and re-renders.
        __builder.AddComponentParameter(77, "OnToggle", EventCallback.Factory.Create(this, OnToggleMore));
        __builder.CloseComponent();
        __builder.CloseElement();

        // While closed, the cue, story line and overlay inputs are not rendered at all, but their
        // values survive in Fields because they live in the parent.
        if (IsMoreOpen)
        {
            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "id", "vp-shot-story-more-panel");
            __builder.AddAttribute(80, "class", "vp-shot-more-panel");
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "vp-field-row");

            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "vp-field");
            __builder.OpenElement(85, "label");
            __builder.AddAttribute(86, "for", "vp-shot-cue-in");
            __builder.AddContent(87, "Cue in");
            __builder.CloseElement();
            __builder.OpenElement(88, "input");
            __builder.AddAttribute(89, "id", "vp-shot-cue-in");
            __builder.AddAttribute(90, "class", "vp-input");
            __builder.AddAttribute(91, "type", "text");
            __builder.AddAttribute(92, "autocomplete", "off");
            __builder.AddAttribute(93, "placeholder", "First words");
            __builder.AddAttribute(94, "value", Fields.CueIn);
            // Cue in follows the same copy-and-replace path through Change; none of the More
            // inputs raise OnBlur.
            __builder.AddAttribute(95, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Change(Fields with { CueIn = Text(e) })));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(96, "div");
            __builder.AddAttribute(97, "class", "vp-field");
            __builder.OpenElement(98, "label");
            __builder.AddAttribute(99, "for", "vp-shot-cue-out");
            __builder.AddContent(100, "Cue out");
            __builder.CloseElement();
            __builder.OpenElement(101, "input");
            __builder.AddAttribute(102, "id", "vp-shot-cue-out");
            __builder.AddAttribute(103, "class", "vp-input");
            __builder.AddAttribute(104, "type", "text");
            __builder.AddAttribute(105, "autocomplete", "off");
            __builder.AddAttribute(106, "placeholder", "Last words");
            __builder.AddAttribute(107, "value", Fields.CueOut);
            // Same path as cue in, replacing only CueOut.
            __builder.AddAttribute(108, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Change(Fields with { CueOut = Text(e) })));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "vp-field");
            __builder.OpenElement(111, "label");
            __builder.AddAttribute(112, "for", "vp-shot-story-line");
            __builder.AddContent(113, "Story line");
            __builder.CloseElement();
            __builder.OpenElement(114, "select");
            __builder.AddAttribute(115, "id", "vp-shot-story-line");
            __builder.AddAttribute(116, "class", "vp-input");
            // A null StoryLine renders as an empty value, which selects the "same as scene"
            // option; otherwise the enum name is used, and it matches an option because both sides
            // come from ToString.
            __builder.AddAttribute(117, "value", Fields.StoryLine?.ToString() ?? "");
            // Uses onchange rather than oninput because a select commits one choice at a time;
            // parsing happens in LineChanged.
            __builder.AddAttribute(118, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, LineChanged));
            __builder.OpenElement(119, "option");
            // This option carries an empty value, which LineChanged turns back into null, meaning
            // the shot keeps its scene's line.
            __builder.AddAttribute(120, "value");
            // The label names the inherited line, e.g. SceneNumber 3 gives "Same as scene 3 (...)"
            // with the name taken from StoryLineNames.For(SceneLine).
            __builder.AddContent(121, SameAsScene(SceneNumber, SceneLine));
            __builder.CloseElement();
            // Lines lists StoryLines.InOrder first and then default(StoryLine), so the default
            // value is always offered last; sequences 122 to 124 repeat on every pass, so options
            // are matched by position between renders.
            foreach (StoryLine line in Lines)
            {
                __builder.OpenElement(122, "option");
                __builder.AddAttribute(123, "value", line.ToString());
                __builder.AddContent(124, StoryLineNames.For(line));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(125, "div");
            __builder.AddAttribute(126, "class", "vp-field");
            __builder.OpenElement(127, "label");
            __builder.AddAttribute(128, "for", "vp-shot-overlay");
            __builder.AddContent(129, "Overlay");
            __builder.CloseElement();
            __builder.OpenElement(130, "input");
            __builder.AddAttribute(131, "id", "vp-shot-overlay");
            __builder.AddAttribute(132, "class", "vp-input");
            __builder.AddAttribute(133, "type", "text");
            __builder.AddAttribute(134, "autocomplete", "off");
            __builder.AddAttribute(135, "placeholder", "Text shown over the shot");
            __builder.AddAttribute(136, "value", Fields.Overlay);
            // Overlay follows the same copy-and-replace path as the other More fields.
            __builder.AddAttribute(137, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Change(Fields with { Overlay = Text(e) })));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Closes the outer section div; every OpenElement or OpenComponent above must be balanced
        // by a Close, or the render tree is malformed.
        __builder.CloseElement();
    }

    // The typed text, or nothing while the field is cleared.
    private static string Text(ChangeEventArgs e) =>
        e.Value?.ToString() ?? "";

    /// <summary>
    /// Every Fields edit funnels through here, and returning the parent's task lets Blazor await
    /// it; when no parent handler is bound, InvokeAsync completes at once and the edit is simply
    /// dropped.
    /// </summary>
    private Task Change(StoryFields fields) =>
        OnChanged.InvokeAsync(fields);

    // An empty line is the "keep the scene's" choice, not a parse failure.
    private Task LineChanged(ChangeEventArgs e) =>
        Change(Fields with
        {
            StoryLine = Enum.TryParse(Text(e), out StoryLine line) ? line : null
        });
}
