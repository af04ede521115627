/*
 * Edits the story fields of one keyframe inside a wide modal: narration, cue in and cue out, why,
 * story line and overlay. The dialog keeps no copy of the fields. Each keystroke or selection
 * builds a new StoryFields from the current Fields parameter with one member replaced and hands it
 * to OnChanged, so the inputs show an edit only once the parent passes the updated record back. On
 * first render it focuses the narration box with the caret at the end. When disposed, it returns
 * focus to ReturnFocusID.
 */
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

public class KeyframeStoryDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The narration textarea's id, shared by its label, the textarea itself and both first-render
    /// script calls.
    /// </summary>
    public const string NarrationID = "kf-story-narration";

    /// <summary>
    /// These are the story line options: StoryLines.InOrder with default(StoryLine) appended at the
    /// end. The "same as scene" choice is not in this array; it is rendered separately as the
    /// empty-valued first option.
    /// </summary>
    private static readonly StoryLine[] Lines = [.. StoryLines.InOrder, default];

    [Parameter, EditorRequired] public int Number { get; set; }
    [Parameter]                 public string Label { get; set; } = "";

    /// <summary>
    /// SceneNumber and SceneLine only feed the text of the "same as scene" option; scene 2 reads
    /// "Same as scene 2 (…)" with the name StoryLineNames gives SceneLine.
    /// </summary>
    [Parameter] public int SceneNumber { get; set; }

    [Parameter] public StoryLine SceneLine { get; set; }

    /// <summary>
    /// Defaults to StoryFields.Empty, so every input has a record to read before the parent
    /// supplies one.
    /// </summary>
    [Parameter] public StoryFields Fields { get; set; } = StoryFields.Empty;

    [Parameter] public EventCallback<StoryFields> OnChanged { get; set; }
    [Parameter] public EventCallback              OnClose   { get; set; }

    [Inject] private VideoProducerScript Script { get; set; }

    /// <summary>The element that asked the dialog be opened: given focus again
    /// when it goes, so the keyboard is where it would have been before.</summary>
    [Parameter] public string ReturnFocusID { get; set; }

    /// <summary>What the "same as scene" option reads as.</summary>
    public static string SameAsScene(int sceneNumber, StoryLine sceneLine)
        => $"Same as scene {sceneNumber} ({StoryLineNames.For(sceneLine)})";

    private string SameAsSceneText => SameAsScene(SceneNumber, SceneLine);

    /// <summary>The chosen label, or else the running number.</summary>
    private string Heading => !string.IsNullOrWhiteSpace(Label)
        ? Label.Trim()
        : Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The title uses Heading. A Label of "  Intro " gives "Story — keyframe Intro", and a blank
    /// Label with Number 3 gives "Story — keyframe 3". Body and footer go to ModalShell as render
    /// fragments, so the shell decides where they appear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", "Story — keyframe " + Heading);
        // The shell's own close and the Done button both go through Close, which only raises
        // OnClose. The parent has to remove the dialog, and removing it runs DisposeAsync.
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(3, "Size", ModalSize.Wide);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildBody);
        builder.AddAttribute(5, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-shot-dialog");

        // Narration
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-field");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "for", NarrationID);
        builder.AddContent(6, "Narration");
        builder.CloseElement();
        builder.OpenElement(7, "textarea");
        builder.AddAttribute(8, "id", NarrationID);
        builder.AddAttribute(9, "class", "vp-input vp-textarea");
        builder.AddAttribute(10, "rows", "4");
        // This id must match the hint paragraph added right after the textarea.
        builder.AddAttribute(11, "aria-describedby", "kf-story-narration-hint");
        builder.AddAttribute(12, "value", Fields.Narration);
        // oninput sends every keystroke, which is what the "Saved as you type" hint promises. The
        // lambda copies Fields with only Narration replaced.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(
            this, e => Change(Fields with { Narration = Text(e) })));
        builder.CloseElement();
        builder.AddMarkupContent(14, "<p id=\"kf-story-narration-hint\" class=\"vp-hint\">The words heard over this card.</p>");
        builder.CloseElement();

        // Cue in and cue out
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "vp-field-row");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "vp-field");
        builder.AddMarkupContent(19, "<label for=\"kf-story-cue-in\">Cue in</label>");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "id", "kf-story-cue-in");
        builder.AddAttribute(22, "class", "vp-input");
        builder.AddAttribute(23, "type", "text");
        builder.AddAttribute(24, "autocomplete", "off");
        builder.AddAttribute(25, "placeholder", "The words the card starts on");
        builder.AddAttribute(26, "value", Fields.CueIn);
        builder.AddAttribute(27, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(
            this, e => Change(Fields with { CueIn = Text(e) })));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "vp-field");
        builder.AddMarkupContent(30, "<label for=\"kf-story-cue-out\">Cue out</label>");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "id", "kf-story-cue-out");
        builder.AddAttribute(33, "class", "vp-input");
        builder.AddAttribute(34, "type", "text");
        builder.AddAttribute(35, "autocomplete", "off");
        builder.AddAttribute(36, "placeholder", "The words it ends on");
        builder.AddAttribute(37, "value", Fields.CueOut);
        builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(
            this, e => Change(Fields with { CueOut = Text(e) })));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Why
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "vp-field");
        builder.AddMarkupContent(41, "<label for=\"kf-story-why\">Why</label>");
        builder.OpenElement(42, "textarea");
        builder.AddAttribute(43, "id", "kf-story-why");
        builder.AddAttribute(44, "class", "vp-input vp-textarea");
        builder.AddAttribute(45, "rows", "2");
        builder.AddAttribute(46, "aria-describedby", "kf-story-why-hint");
        builder.AddAttribute(47, "value", Fields.Why);
        builder.AddAttribute(48, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(
            this, e => Change(Fields with { Why = Text(e) })));
        builder.CloseElement();
        builder.AddMarkupContent(49, "<p id=\"kf-story-why-hint\" class=\"vp-hint\">What this shot does for the story.</p>");
        builder.CloseElement();

        // Story line and overlay
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "vp-field-row");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "vp-field");
        builder.AddMarkupContent(54, "<label for=\"kf-story-line\">Story line</label>");
        builder.OpenElement(55, "select");
        builder.AddAttribute(56, "id", "kf-story-line");
        builder.AddAttribute(57, "class", "vp-input");
        // A null StoryLine selects the empty-valued "same as scene" option; a set value selects
        // the option whose value is its enum name.
        builder.AddAttribute(58, "value", Fields.StoryLine?.ToString() ?? "");
        // onchange suffices for a select, since only the final choice matters; LineChanged parses
        // it back.
        builder.AddAttribute(59, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, LineChanged));
        builder.OpenElement(60, "option");
        // This option's empty value is what LineChanged turns back into a null StoryLine.
        builder.AddAttribute(61, "value");
        builder.AddContent(62, SameAsSceneText);
        builder.CloseElement();
        // The loop body reuses the same sequence numbers on each pass, as Blazor expects. Option
        // values are enum names so Enum.TryParse can read them back.
        foreach (StoryLine line in Lines)
        {
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", line.ToString());
            builder.AddContent(65, StoryLineNames.For(line));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "vp-field");
        builder.AddMarkupContent(68, "<label for=\"kf-story-overlay\">Overlay</label>");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "id", "kf-story-overlay");
        builder.AddAttribute(71, "class", "vp-input");
        builder.AddAttribute(72, "type", "text");
        builder.AddAttribute(73, "autocomplete", "off");
        builder.AddAttribute(74, "placeholder", "Text shown over the picture");
        builder.AddAttribute(75, "value", Fields.Overlay);
        builder.AddAttribute(76, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(
            this, e => Change(Fields with { Overlay = Text(e) })));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(77, "<p class=\"vp-hint\">Saved as you type.</p>");
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "vp-btn vp-btn-primary");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(4, "Done");
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs only once, because later renders follow each keystroke and refocusing then
        // would move the caret mid-typing. Focus is set first, then the caret goes to the end of
        // any existing narration.
        if (!firstRender)
        {
            return;
        }

        await Script.Invoke("focusElement", NarrationID);

        await Script.Invoke("placeCaretAtEnd", NarrationID);
    }

    /// <summary>
    /// A null event value becomes an empty string, so typing never sets a field to null.
    /// </summary>
    private static string Text(Microsoft.AspNetCore.Components.ChangeEventArgs e) => e.Value?.ToString() ?? "";

    /// <summary>
    /// Fields is not updated here; the new record is only offered to the parent.
    /// </summary>
    private Task Change(StoryFields fields) => OnChanged.InvokeAsync(fields);

    // <select> always submits a string: the unset option is the empty value.
    private Task LineChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
        => Change(Fields with
        {
            StoryLine = Enum.TryParse<StoryLine>(Text(e), out StoryLine storyLine) ? storyLine : null,
        });

    /// <summary>
    /// No state changes here; whether the dialog actually goes away is up to the OnClose handler.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// This runs when the parent removes the dialog. If ReturnFocusID is null, no focus call is
    /// made; otherwise disposal finishes only after the focus request returns.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (ReturnFocusID is not null)
        {
            await Script.Invoke("focusElement", ReturnFocusID);
        }
    }
}
