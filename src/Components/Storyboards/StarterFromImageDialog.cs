/*
 * Shows a modal in which the user picks an existing sheet or starter image from the storyboard,
 * then reads a composed starter prompt for the current character and the images to attach with it.
 * The candidate list is rebuilt from the storyboard, sheet and media values each time it is read.
 * The chosen option value is a position in that full list, kept in _sourceIndex and clamped when
 * read. If the sheet's Look is blank, a hint with a link takes the place of the prompt. Navigation
 * requests are handed back to the parent through the event callbacks.
 */
using TELTATRO.VideoProducerContext.Blick.Components.Characters;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

public class StarterFromImageDialog : ComponentBase
{
    /// <summary>
    /// These public constants are the element IDs; SourceID and WaitingID are set on elements here,
    /// while PromptBodyID, ImagesID and StyleMissingID are passed to child components.
    /// </summary>
    public const string SourceID = "vp-starter-source";
    public const string PromptBodyID = "vp-starter-prompt";
    public const string ImagesID = "vp-starter-images";
    public const string WaitingID = "vp-starter-waiting";
    public const string StyleMissingID = "vp-starter-style-missing";

    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = null!;
    [Parameter, EditorRequired] public CharacterSheet Sheet { get; set; } = null!;
    [Parameter, EditorRequired] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnGoToLook { get; set; }
    [Parameter] public EventCallback<Guid> OnGoToCharacter { get; set; }
    [Parameter] public EventCallback OnGoToBasePrompt { get; set; }
    /// <summary>
    /// Defaults to an empty dictionary, so MediaByID.Values can be enumerated even when the parent
    /// passes nothing.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID
    { get; set; } = new Dictionary<Guid, MediaItem>();

    /// <summary>
    /// Holds a position in the whole Candidates list across both groups, not a position within one
    /// group; it is not range-checked when written.
    /// </summary>
    int _sourceIndex;

    string DisplayName => CharacterNames.Of(Sheet);

    /// <summary>
    /// Rebuilt by the composer on every read; a single render reads it through Source and again in
    /// each SourceGroup call.
    /// </summary>
    IReadOnlyList<StarterSourceCandidate> Candidates =>
        StarterFromImageComposer.Candidates(Storyboard, Sheet, MediaByID.Values);

    /// <summary>
    /// The clamp keeps a stale index usable: with 3 candidates, an index of 7 selects candidate 2
    /// and -1 selects candidate 0. With no candidates this is null and nothing is drawn below the
    /// select.
    /// </summary>
    StarterSourceCandidate? Source => Candidates is { Count: > 0 } candidates
        ? candidates[Math.Clamp(_sourceIndex, 0, candidates.Count - 1)]
        : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", $"Starter for {DisplayName} from an on-style image");
        builder.AddComponentParameter(2, "OnClose", OnClose);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)Body);
        // Footer is numbered from 52, just after the highest sequence number used in Body.
        builder.AddAttribute(52, "Footer", (RenderFragment)Footer);
        builder.CloseComponent();
    }

    void Body(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vp-starter-from-image");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "vp-field");
        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "for", SourceID);
        builder.AddContent(10, "Source image");
        builder.CloseElement();
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "id", SourceID);
        builder.AddAttribute(14, "class", "vp-input");
        builder.AddAttribute(15, "value", _sourceIndex);
        builder.AddAttribute(16, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, SourceChanged));
        // Sheets are listed before Starters, but each option's value stays its index in the full
        // list. For a list [starter A, sheet B], the Sheets group shows B with value 1 and the
        // Starters group shows A with value 0.
        builder.AddContent(17, SourceGroup("Sheets", StarterSourceKind.Sheet));
        builder.AddContent(19, SourceGroup("Starters", StarterSourceKind.Starter));
        builder.CloseElement();
        builder.CloseElement();

        if (Source is { } source)
        {
            // A whitespace-only Look counts as missing, and in that case no prompt is composed.
            if (string.IsNullOrWhiteSpace(Sheet.Look))
            {
                builder.OpenElement(20, "p");
                builder.AddAttribute(21, "id", WaitingID);
                builder.AddAttribute(22, "class", "vp-hint");
                builder.AddContent(23, "Write ");
                builder.AddContent(24, DisplayName);
                builder.AddContent(25, "'s Look first. ");
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "id", "vp-starter-waiting-go");
                builder.AddAttribute(29, "class", "vp-link-button");
                builder.AddAttribute(30, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnGoToLook));
                builder.AddContent(31, "Go to Look");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The selected candidate is composed into a prompt; its text goes to
                // ShotPromptBlock and its attachments go to PromptAttachmentRow.
                var prompt = StarterFromImageComposer.Compose(Storyboard, Sheet, source, MediaByID.Values);

                builder.OpenElement(32, "div");
                builder.OpenComponent<ShotPromptBlock>(33);
                builder.AddComponentParameter(34, "Title", "Starter prompt");
                builder.AddComponentParameter(35, "Text", prompt.Text);
                builder.AddComponentParameter(36, "BodyID", PromptBodyID);
                builder.AddComponentParameter(37, "CopyAccessibleName",
                    $"Copy the starter prompt for {DisplayName}");
                builder.AddComponentParameter(38, "Hint",
                    $"Paste with the image below attached; then pick the result as {DisplayName}'s starter.");
                // The described-by value is worked out from the same base prompt and ID that
                // StyleMissingLine receives below, so the prompt block points at that line's
                // element.
                builder.AddComponentParameter(39, "DescribedBy",
                    StyleMissingLine.DescribedByFor(Storyboard.BasePrompt, StyleMissingID));
                builder.CloseComponent();
                builder.OpenComponent<StyleMissingLine>(41);
                builder.AddComponentParameter(42, "BasePrompt", Storyboard.BasePrompt);
                builder.AddComponentParameter(43, "ID", StyleMissingID);
                builder.AddComponentParameter(44, "OnGoToBasePrompt", OnGoToBasePrompt);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenComponent<PromptAttachmentRow>(46);
                builder.AddComponentParameter(47, "Attachments", Named(prompt.Attachments));
                builder.AddComponentParameter(48, "IDPrefix", ImagesID);
                builder.AddComponentParameter(49, "Label", "Images to attach with the starter prompt");
                builder.AddComponentParameter(50, "MediaByID", MediaByID);
                builder.AddComponentParameter(51, "OnGoTo",
                    EventCallback.Factory.Create<PromptAttachment>(this, GoTo));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    void Footer(RenderTreeBuilder builder)
    {
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "id", "vp-starter-close");
        builder.AddAttribute(56, "class", "vp-btn");
        builder.AddAttribute(57, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(58, "Close");
        builder.CloseElement();
    }

    /// <summary>
    /// Writes nothing when no candidate has this kind, so an empty optgroup never appears. The loop
    /// reuses sequence numbers 61 to 63 for each option it adds.
    /// </summary>
    RenderFragment SourceGroup(string label, StarterSourceKind kind) => __builder =>
    {
        var candidates = Candidates;
        if (!candidates.Any(candidate => candidate.Kind == kind))
        {
            return;
        }

        __builder.OpenElement(59, "optgroup");
        __builder.AddAttribute(60, "label", label);
        for (var index = 0; index < candidates.Count; index++)
        {
            if (candidates[index].Kind == kind)
            {
                __builder.OpenElement(61, "option");
                __builder.AddAttribute(62, "value", index);
                __builder.AddContent(63, OptionText(candidates[index]));
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    };

    string OwnerOf(StarterSourceCandidate candidate) => OwnerOf(Storyboard, candidate);

    /// <summary>
    /// Static so it can be called without an instance; if no sheet's _id matches the candidate's
    /// CharacterSheetID, it falls back to "Unnamed character".
    /// </summary>
    public static string OwnerOf(Storyboard storyboard, StarterSourceCandidate candidate) =>
        storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == candidate.CharacterSheetID)
            is { } owner ? CharacterNames.Of(owner) : "Unnamed character";

    /// <summary>
    /// Every kind except Sheet maps to "starter".
    /// </summary>
    public static string KindWord(StarterSourceKind kind) =>
        kind == StarterSourceKind.Sheet ? "sheet" : "starter";

    string OptionText(StarterSourceCandidate candidate) =>
        candidate.Kind == StarterSourceKind.Sheet
            ? $"{OwnerOf(candidate)} · sheet"
            : $"{OwnerOf(candidate)} · starter · {candidate.FileName}";

    /// <summary>
    /// Only Character attachments with a blank label get the fallback name. The with expression
    /// builds new records, so the composer's list is left unchanged.
    /// </summary>
    IReadOnlyList<PromptAttachment> Named(IReadOnlyList<PromptAttachment> attachments) =>
        attachments.Select(attachment =>
                attachment.Kind == PromptAttachmentKind.Character &&
                string.IsNullOrWhiteSpace(attachment.Label)
                    ? attachment with { Label = "Unnamed character" }
                    : attachment)
            .ToList();

    /// <summary>
    /// A null or non-numeric value resets the selection to 0, the first candidate in list order; an
    /// out-of-range number is stored as given and clamped later by Source.
    /// </summary>
    void SourceChanged(ChangeEventArgs e) =>
        _sourceIndex = int.TryParse(e.Value?.ToString(), out var index) ? index : 0;

    /// <summary>
    /// Character attachments go to the character with their SubjectID; every other kind goes to the
    /// base prompt.
    /// </summary>
    Task GoTo(PromptAttachment attachment) =>
        attachment.Kind == PromptAttachmentKind.Character
            ? OnGoToCharacter.InvokeAsync(attachment.SubjectID)
            : OnGoToBasePrompt.InvokeAsync();
}
