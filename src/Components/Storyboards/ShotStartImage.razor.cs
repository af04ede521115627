/*
 * Shows a shot's start image section: the shot's words, the start image prompt built from them,
 * the reference images to attach with it, the review of the chosen image and a collapsible panel
 * of framing and look fields, the prompt file and the takes. When parameters arrive,
 * OnParametersSet works out which prompt applies and caches the result in fields, and
 * BuildRenderTree only reads those fields. There are two kinds of prompt: one composed from the
 * links and words, or one built from another image. Clicks on events commit copies of the draft
 * through OnCommitNow and queue focus targets, which OnAfterRenderAsync applies through an
 * injected script after the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The shot's start image section. It holds the words box and the composed start image prompt with the reference images to attach. When the image is made from another, it holds the start-from-a-frame prompt instead. It also holds the review of the chosen image and the more panel with framing, look, the prompt file and the takes.
/// </summary>
public class ShotStartImage : ComponentBase
{
    /// <summary>
    /// Element ids and prefixes written into the markup below; several are also used as focus
    /// targets after a render.
    /// </summary>
    public const string PromptID = "vp-shot-prompt";
    public const string StyleMissingID = "vp-shot-style-missing";
    public const string CheckSheetsID = "vp-shot-check-sheets";
    public const string FixUpID = "vp-shot-fix-up";
    /// <summary>
    /// Also the focus target after ClearMadeFrom, since this button renders again once the shot is
    /// no longer made from another image.
    /// </summary>
    public const string StartFromFrameID = "vp-shot-start-from-frame";
    /// <summary>
    /// Wraps the start-from-a-frame prompt block; Redo uses it as the focus panel and SaveMadeFrom
    /// uses it as a selector root.
    /// </summary>
    public const string FramePromptBlockID = "vp-shot-frame-prompt-block";
    public const string FrameImagesID = "vp-shot-frame-images";
    public const string FrameImagesLabelID = "vp-shot-frame-images-label";
    public const string FrameWaitingID = "vp-shot-frame-waiting";
    public const string TakesID = "vp-shot-start-takes";
    public const string ReviewIDPrefix = "vp-shot-start-review";

    /// <summary>The panel's own id: focus restores here when the source is cleared or changed.</summary>
    private const string PanelID = "vp-shot-panel-start";

    /// <summary>The write row's reason when the shot has no words yet.</summary>
    private const string WriteYourWordsFirst = "Write your words above first.";

    /// <summary>The write row's reason when the start-from-a-frame prompt isn't ready.</summary>
    private const string NoFramePromptYet = "There is no start-from-a-frame prompt yet.";

    /// <summary>
    /// The composed start image prompt; OnParametersSet empties it whenever the shot is made from
    /// another image.
    /// </summary>
    private string _composed = "";
    /// <summary>
    /// The reveal failure message and the index of the reference column it belongs to; only that
    /// column shows the message, and the other columns get null.
    /// </summary>
    private string _revealNotice;
    private int _revealNoticePosition;

    /// <summary>
    /// The reference image columns rebuilt by OnParametersSet: one per linked character sheet that
    /// is found, in link order, then at most one for the location.
    /// </summary>
    private List<ReferenceColumn> _columns = [];
    /// <summary>
    /// The images handed to the prompt blocks' send action; it comes from the frame's attachments
    /// or from the shot's reference images, depending on the prompt kind.
    /// </summary>
    private IReadOnlyList<ImagePromptReference> _references = [];
    /// <summary>
    /// The three inputs the cached state was last built from; it starts as all nulls, so the first
    /// OnParametersSet always builds the state.
    /// </summary>
    private (Keyframe Draft, Storyboard Storyboard, IReadOnlyDictionary<Guid, MediaItem> MediaByID) _composedFrom;

    /// <summary>The sheet check's prompt: the check button shows only when there is one.</summary>
    private string _checkPrompt;

    /// <summary>Whether the fix-up prompt panel is open.</summary>
    private bool _isFixUpOpen;

    /// <summary>Whether the start-from-a-frame setup is open.</summary>
    private bool _isFrameOpen;

    /// <summary>The panel and the selectors to focus after the next render.</summary>
    private (string, string[])? _focusAfterRender;

    /// <summary>The shot's heading, used in the takes subject and the fix-up title.</summary>
    [Parameter] public string Heading { get; set; } = "";

    /// <summary>The words the shot is: one line or a paragraph.</summary>
    [Parameter] public string Prompt { get; set; } = "";

    /// <summary>The workspace: the extra prompt lines, the chat and the way to another shot.</summary>
    [CascadingParameter] public StoryboardWorkspaceHandle Handle { get; set; }

    /// <summary>The storyboard.</summary>
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; }

    /// <summary>The working copy the fields above refer to.</summary>
    [Parameter, EditorRequired] public Keyframe Draft { get; set; }

    /// <summary>The shot's framing fields.</summary>
    [Parameter] public ShotFields Fields { get; set; } = ShotFields.Empty;

    /// <summary>Every media item in the project, by ID: the files behind the reference images and the chosen image.</summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    /// <summary>Fires on every input in the prompt field.</summary>
    [Parameter] public EventCallback<string> OnPromptChanged { get; set; }

    /// <summary>Fires when the writer leaves the prompt or a look field: the save point.</summary>
    [Parameter] public EventCallback OnBlur { get; set; }

    /// <summary>Fires when the framing fields change.</summary>
    [Parameter] public EventCallback<ShotFields> OnChanged { get; set; }

    /// <summary>Fires when the writer asks to see a file: the project host reveals it.</summary>
    [Parameter] public EventCallback<string> OnReveal { get; set; }

    /// <summary>Fires when the writer opens a sheet: the storyboard page jumps there.</summary>
    [Parameter] public EventCallback<Guid> OnGoToCharacter { get; set; }

    /// <summary>Fires when the writer opens a location page.</summary>
    [Parameter] public EventCallback<Guid> OnGoToLocation { get; set; }

    /// <summary>Fires when the writer opens one view of a location.</summary>
    [Parameter] public EventCallback<Guid> OnGoToLocationView { get; set; }

    /// <summary>Fires when the writer asks for the storyboard's base prompt.</summary>
    [Parameter] public EventCallback OnGoToBasePrompt { get; set; }

    /// <summary>Whether this shot's more section is open: the page holds it.</summary>
    [Parameter] public bool IsMoreOpen { get; set; }

    /// <summary>Fires when the writer toggles this shot's more section.</summary>
    [Parameter] public EventCallback OnToggleMore { get; set; }

    /// <summary>Fires when a change must reach the project file now rather than on the shot's next save.</summary>
    [Parameter] public EventCallback<Keyframe> OnCommitNow { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match elements between
    /// renders; the loop body reuses the same numbers on each pass, which the diff allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-shot-section vp-shot-start");
        // Three states for styling and tests: "none" when the shot is not made from another image,
        // "waiting" when it is but no frame prompt could be built, and "composed" when the frame
        // prompt exists.
        builder.AddAttribute(2, "data-made-from", _madeFrom is null ? "none" : _frame is null ? "waiting" : "composed");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vp-field");
        builder.OpenElement(5, "label");
        builder.AddAttribute(6, "for", PromptID);
        builder.AddContent(7, "What this shot shows ");
        builder.AddMarkupContent(8, "<span class=\"vp-label-required\">· your words, one line or a paragraph</span>");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "textarea");
        builder.AddAttribute(11, "id", PromptID);
        builder.AddAttribute(12, "class", "vp-input vp-textarea");
        builder.AddAttribute(13, "rows", "6");
        builder.AddAttribute(14, "placeholder", "Such as Mara waves from the driveway while the family watches");
        builder.AddAttribute(15, "value", Prompt);
        // Blazor leaves out an attribute whose value is null, so the field is linked to the hint
        // only under the same condition that renders the hint below.
        builder.AddAttribute(16, "aria-describedby", string.IsNullOrWhiteSpace(Prompt) && _madeFrom is null ? "vp-shot-prompt-empty" : null);
        // Each keystroke is passed up at once; a null event value becomes an empty string, so the
        // parent never receives null.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnPromptChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty)));
        builder.AddAttribute(18, "onblur", OnBlur);
        builder.CloseElement();
        // A blank or whitespace-only prompt shows the hint only on the composed path; a made-from
        // shot has its own prompt and does not need words.
        if (string.IsNullOrWhiteSpace(Prompt) && _madeFrom is null)
        {
            builder.AddMarkupContent(19, "<p id=\"vp-shot-prompt-empty\" class=\"vp-hint\">Add your words above: the prompt has only the base prompt and the links.</p>");
        }

        builder.CloseElement();

        // There are two exclusive prompt paths: the start-from-a-frame line with its prompt or a
        // waiting hint, or the composed prompt with its reference columns.
        if (_madeFrom is { } madeFrom)
        {
            builder.OpenComponent<ShotMadeFromLine>(20);
            builder.AddComponentParameter(21, "Line", madeFrom);
            builder.AddComponentParameter(22, "ShotName", Draft.ShotName());
            // Changing the source reopens the same setup dialog that the start-from-a-frame button
            // opens.
            builder.AddComponentParameter(23, "OnChange", EventCallback.Factory.Create(this, () => { _isFrameOpen = true; }));
            builder.AddComponentParameter(24, "OnClear", EventCallback.Factory.Create(this, ClearMadeFrom));
            builder.AddComponentParameter(25, "OnRedo", EventCallback.Factory.Create(this, Redo));
            builder.AddComponentParameter(26, "OnOpenSource", EventCallback.Factory.Create(this, OpenSource));
            builder.CloseComponent();

            if (_frame is { } frame)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "id", FramePromptBlockID);
                builder.OpenComponent<ShotPromptBlock>(29);
                builder.AddComponentParameter(30, "Title", "Start image prompt");
                builder.AddComponentParameter(31, "Text", frame.Text);
                builder.AddComponentParameter(32, "BodyID", "vp-shot-start-prompt");
                builder.AddComponentParameter(33, "HintMarker", "start-from-frame");
                // When the source is a shot, the phrase gets "'s start image" appended. For
                // example, a source phrase P gives "built for you: P's start image, changed only
                // as you wrote."
                builder.AddComponentParameter(34, "Hint", "built for you: " + madeFrom.SourcePhrase + (madeFrom.IsShotSource ? "'s start image" : "") + ", changed only as you wrote. Paste into your image generator with the images below attached, the image to start from first.");
                builder.AddComponentParameter(35, "SendTarget", new TakeTarget(TakeTargetKind.StartImage, Draft._id));
                // This is passed as a function so the block reads _references when it sends, which
                // gives the list set by the most recent OnParametersSet and not a copy taken at
                // render time.
                builder.AddComponentParameter(36, "SendReferences", (Func<IReadOnlyList<ImagePromptReference>>)(() => _references));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n            ");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "vp-shot-references");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "id", FrameImagesLabelID);
                builder.AddAttribute(42, "class", "vp-field-label");
                builder.AddContent(43, "Images to attach with the start image prompt");
                builder.CloseElement();
                builder.AddMarkupContent(44, "\n                ");
                builder.OpenComponent<PromptAttachmentRow>(45);
                // The frame's own attachments are shown here, not the reference columns; clicking
                // one goes to its character sheet through GoFromAttachment.
                builder.AddComponentParameter(46, "Attachments", frame.Attachments);
                builder.AddComponentParameter(47, "IDPrefix", FrameImagesID);
                builder.AddComponentParameter(48, "Label", "Images to attach with the start image prompt");
                builder.AddComponentParameter(49, "MediaByID", MediaByID);
                builder.AddComponentParameter(50, "OnGoTo", EventCallback.Factory.Create<PromptAttachment>(this, GoFromAttachment));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(51, "p");
                builder.AddAttribute(52, "id", FrameWaitingID);
                builder.AddAttribute(53, "class", "vp-hint");
                // The reason marker and the text both switch on the decided prompt kind, so the
                // hint names the step that is missing.
                builder.AddAttribute(54, "data-reason", WaitingReason);
                builder.AddContent(55, WaitingText(madeFrom));
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenComponent<ShotPromptBlock>(56);
            builder.AddComponentParameter(57, "Title", "Start image prompt");
            builder.AddComponentParameter(58, "Text", _composed);
            builder.AddComponentParameter(59, "BodyID", "vp-shot-start-prompt");
            builder.AddComponentParameter(60, "Hint", "built for you: base prompt + who and where + your words above. Paste into your image generator.");
            builder.AddComponentParameter(61, "SendTarget", new TakeTarget(TakeTargetKind.StartImage, Draft._id));
            builder.AddComponentParameter(62, "SendReferences", (Func<IReadOnlyList<ImagePromptReference>>)(() => _references));
            // The prompt is linked to the style-missing line below through the same
            // StyleMissingID.
            builder.AddComponentParameter(63, "DescribedBy", StyleMissingLine.DescribedByFor(Storyboard.BasePrompt, StyleMissingID));
            builder.CloseComponent();
            builder.AddMarkupContent(64, "\n    ");
            builder.OpenComponent<StyleMissingLine>(65);
            builder.AddComponentParameter(66, "BasePrompt", Storyboard.BasePrompt);
            builder.AddComponentParameter(67, "ID", StyleMissingID);
            builder.AddComponentParameter(68, "OnGoToBasePrompt", OnGoToBasePrompt);
            builder.CloseComponent();
            builder.AddMarkupContent(69, "\n    ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "vp-shot-references");
            builder.AddMarkupContent(72, "<span id=\"vp-shot-references-label\" class=\"vp-field-label\">Reference images to attach</span>");
            // With no columns, this hint shows. The row below can still show on its own for the
            // storyboard's style reference.
            if (_columns.Count == 0)
            {
                builder.AddMarkupContent(73, "<p id=\"vp-shot-no-links\" class=\"vp-hint\">No characters or location linked yet: see Who and where.</p>");
            }

            // The row shows when there is at least one column or the base prompt names a style
            // reference media item, which StyleReferenceColumn places after the columns.
            if (_columns.Count > 0 || Storyboard.BasePrompt.StyleReferenceMediaItemID.HasValue)
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "vp-composed-images vp-composed-references vp-shot-reference-row");
                builder.AddAttribute(76, "role", "group");
                builder.AddAttribute(77, "aria-labelledby", "vp-shot-references-label");
                for (var index = 0; index < _columns.Count; index++)
                {
                    var column = _columns[index];
                    // The loop variable is copied because C# for-loop variables are shared across
                    // iterations; a lambda that captured index would see its final value after the
                    // loop.
                    var position = index;
                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "vp-composed-image vp-shot-reference");
                    builder.AddAttribute(80, "data-subject", column.SubjectID);
                    // Image is set only when the media item exists and is not missing (see
                    // OnDisk); otherwise the column renders a "Missing" slot with a way to go and
                    // make the image.
                    if (column.Image is { } image)
                    {
                        builder.OpenElement(81, "div");
                        builder.AddAttribute(82, "class", "vp-composed-image-thumb is-square");
                        builder.OpenComponent<MediaThumb>(83);
                        builder.AddComponentParameter(84, "RelativePath", image.RelativePath);
                        builder.AddComponentParameter(85, "Kind", image.Kind);
                        builder.AddComponentParameter(86, "AspectRatio", "1 / 1");
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(87, "\n                            ");
                        builder.OpenElement(88, "span");
                        builder.AddAttribute(89, "class", "vp-shot-reference-caption");
                        builder.AddContent(90, column.Caption);
                        builder.CloseElement();
                        builder.AddMarkupContent(91, "\n                            ");
                        builder.OpenElement(92, "span");
                        builder.AddAttribute(93, "class", "vp-shot-reference-state");
                        builder.OpenComponent<MetMark>(94);
                        builder.AddComponentParameter(95, "IsMet", true);
                        builder.CloseComponent();
                        // The reveal button and its notice appear only when a host handler is
                        // bound to OnReveal.
                        if (OnReveal.HasDelegate)
                        {
                            builder.OpenElement(96, "button");
                            builder.AddAttribute(97, "type", "button");
                            // The ids carry the column position so each column's reveal button and
                            // notice stay distinct.
                            builder.AddAttribute(98, "id", $"vp-shot-reference-{position}-reveal");
                            builder.AddAttribute(99, "class", "vp-btn vp-btn-tiny");
                            builder.AddAttribute(100, "aria-label", "Reveal " + MediaPaths.FileNameOf(image.RelativePath));
                            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create(this, () => Reveal(image, position)));
                            builder.AddContent(102, "Reveal");
                            builder.CloseElement();
                            builder.AddMarkupContent(103, "\n                                    ");
                            builder.OpenComponent<RevealNotice>(104);
                            builder.AddComponentParameter(105, "ID", $"vp-shot-reference-{position}-reveal-notice");
                            // Only the column whose index matches _revealNoticePosition shows the
                            // last failure message. Before any reveal the position is 0 and the
                            // message is null, so no column shows one.
                            builder.AddComponentParameter(106, "Message", _revealNoticePosition == position ? _revealNotice : null);
                            builder.CloseComponent();
                        }

                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(107, "div");
                        builder.AddAttribute(108, "class", "vp-shot-reference-slot");
                        builder.OpenElement(109, "span");
                        builder.AddContent(110, column.MakeFrom);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(111, "\n                            ");
                        builder.OpenElement(112, "span");
                        builder.AddAttribute(113, "class", "vp-shot-reference-caption");
                        builder.AddContent(114, column.Caption);
                        builder.CloseElement();
                        builder.AddMarkupContent(115, "\n                            ");
                        builder.OpenElement(116, "span");
                        builder.AddAttribute(117, "class", "vp-shot-reference-state");
                        builder.OpenComponent<MetMark>(118);
                        builder.AddComponentParameter(119, "IsMet", false);
                        builder.AddComponentParameter(120, "Text", "Missing · ");
                        builder.CloseComponent();
                        builder.AddMarkupContent(121, "\n                                ");
                        builder.OpenElement(122, "button");
                        builder.AddAttribute(123, "type", "button");
                        builder.AddAttribute(124, "class", "vp-link-button");
                        // column is a local declared inside the loop body, so each button captures
                        // its own column.
                        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create(this, () => GoTo(column)));
                        builder.AddContent(126, "Go to ");
                        builder.AddContent(127, column.Name);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.OpenComponent<StyleReferenceColumn>(128);
                builder.AddComponentParameter(129, "BasePrompt", Storyboard.BasePrompt);
                builder.AddComponentParameter(130, "MediaByID", MediaByID);
                builder.AddComponentParameter(131, "IDPrefix", "vp-shot-");
                builder.AddComponentParameter(132, "OnReveal", OnReveal);
                builder.AddComponentParameter(133, "OnGoToBasePrompt", OnGoToBasePrompt);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The review panel shows only when the chosen start image is in the media map and not
        // missing.
        if (StartImage is { } startImage)
        {
            builder.OpenComponent<TakeReviewPanel>(134);
            builder.AddComponentParameter(135, "Item", startImage);
            builder.AddComponentParameter(136, "IDPrefix", ReviewIDPrefix);
            builder.AddComponentParameter(137, "VerdictOnly", true);
            builder.CloseComponent();
        }

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "vp-shot-actions vp-shot-actions-end");
        // When the shot is already made from another image, this button is hidden, and the
        // made-from line's change action opens the same dialog instead.
        if (_madeFrom is null)
        {
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "type", "button");
            builder.AddAttribute(142, "id", StartFromFrameID);
            builder.AddAttribute(143, "class", "vp-link-button");
            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create(this, () => { _isFrameOpen = true; }));
            builder.AddContent(145, "Start from a frame");
            builder.CloseElement();
        }

        // The sheet check and the fix-up prompt both need a start image on disk; the check also
        // needs OnParametersSet to have produced a check prompt.
        if (StartImage is not null)
        {
            if (_checkPrompt is not null)
            {
                builder.OpenElement(146, "button");
                builder.AddAttribute(147, "type", "button");
                builder.AddAttribute(148, "id", CheckSheetsID);
                builder.AddAttribute(149, "class", "vp-link-button");
                builder.AddAttribute(150, "aria-describedby", "vp-shot-check-sheets-hint");
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create(this, CheckAgainstSheets));
                builder.AddContent(152, "Check against the sheets");
                builder.CloseElement();
                builder.AddMarkupContent(153, "\n                ");
                builder.AddMarkupContent(154, "<span id=\"vp-shot-check-sheets-hint\" class=\"vp-visually-hidden\">Opens the chat with the instruction ready to send.</span>");
            }

            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "type", "button");
            builder.AddAttribute(157, "id", FixUpID);
            builder.AddAttribute(158, "class", "vp-link-button");
            builder.AddAttribute(159, "onclick", EventCallback.Factory.Create(this, () => { _isFixUpOpen = true; }));
            builder.AddContent(160, "Make a fix-up prompt");
            builder.CloseElement();
        }

        builder.OpenComponent<ShotMoreButton>(161);
        builder.AddComponentParameter(162, "ID", "vp-shot-start-more");
        builder.AddComponentParameter(163, "ControlsID", "vp-shot-start-more-panel");
        builder.AddComponentParameter(164, "IsOpen", IsMoreOpen);
        builder.AddComponentParameter(165, "OnToggle", OnToggleMore);
        builder.CloseComponent();
        builder.CloseElement();

        // Whether the more panel is open is held by the page and arrives through IsMoreOpen; this
        // component only forwards the toggle.
        if (IsMoreOpen)
        {
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "id", "vp-shot-start-more-panel");
            builder.AddAttribute(168, "class", "vp-shot-more-panel");
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "vp-field-row");
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "vp-field");
            builder.AddMarkupContent(173, "<label for=\"vp-shot-type\">Shot type</label>\n                    ");
            builder.OpenComponent<SuggestionBox>(174);
            builder.AddComponentParameter(175, "ID", "vp-shot-type");
            builder.AddComponentParameter(176, "Label", "Shot type");
            builder.AddComponentParameter(177, "Suggestions", CameraSuggestions.CardShotTypes);
            builder.AddComponentParameter(178, "Value", Fields.ShotType);
            // The with expression builds a new ShotFields carrying one changed value, so Fields
            // itself is not changed here; the parent receives the new copy and passes it back.
            builder.AddComponentParameter(179, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnChanged.InvokeAsync(Fields with { ShotType = text })));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                ");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "vp-field");
            builder.AddMarkupContent(183, "<label for=\"vp-shot-angle\">Angle</label>\n                    ");
            builder.OpenComponent<SuggestionBox>(184);
            builder.AddComponentParameter(185, "ID", "vp-shot-angle");
            builder.AddComponentParameter(186, "Label", "Angle");
            builder.AddComponentParameter(187, "Suggestions", CameraSuggestions.CardAngles);
            builder.AddComponentParameter(188, "Value", Fields.Angle);
            builder.AddComponentParameter(189, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnChanged.InvokeAsync(Fields with { Angle = text })));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The look values resolved from the storyboard and the draft are given to each look
            // field next to the shot's own value.
            var look = KeyframeLook.Of(Storyboard, Draft);
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "vp-field-row");
            builder.OpenComponent<LookField>(192);
            builder.AddComponentParameter(193, "ID", "vp-shot-lighting");
            builder.AddComponentParameter(194, "Label", "Lighting");
            builder.AddComponentParameter(195, "Value", Fields.Lighting);
            builder.AddComponentParameter(196, "Resolved", look.Lighting);
            builder.AddComponentParameter(197, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnChanged.InvokeAsync(Fields with { Lighting = text })));
            builder.AddComponentParameter(198, "OnBlur", OnBlur);
            builder.CloseComponent();
            builder.AddMarkupContent(199, "\n                ");
            builder.OpenComponent<LookField>(200);
            builder.AddComponentParameter(201, "ID", "vp-shot-mood");
            builder.AddComponentParameter(202, "Label", "Mood");
            builder.AddComponentParameter(203, "Value", Fields.Mood);
            builder.AddComponentParameter(204, "Resolved", look.Mood);
            builder.AddComponentParameter(205, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnChanged.InvokeAsync(Fields with { Mood = text })));
            builder.AddComponentParameter(206, "OnBlur", OnBlur);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(207, "\n            ");

            builder.OpenComponent<PromptWriteRow>(208);
            builder.AddComponentParameter(209, "IDPrefix", "vp-shot-start-write");
            builder.AddComponentParameter(210, "StoryboardID", Storyboard._id);
            // The prompt file name follows the shot's sequence number.
            builder.AddComponentParameter(211, "FileName", PromptFileNames.ForKeyframeImage(Draft.Sequence));
            // This is read through a function so the row gets the current text when it acts: the
            // frame prompt, or an empty string while it is waiting, on the made-from path, and the
            // composed prompt otherwise.
            builder.AddComponentParameter(212, "Text", (Func<string>)(() => _madeFrom is not null ? _frame?.Text ?? string.Empty : _composed));
            // Non-null blocks writing. See WriteDisabledReason for the two cases.
            builder.AddComponentParameter(213, "DisabledReason", WriteDisabledReason);
            builder.AddComponentParameter(214, "OnReveal", OnReveal);
            builder.CloseComponent();

            if (StartImage is { } shownImage)
            {
                builder.OpenComponent<MadeWithField>(215);
                builder.AddComponentParameter(216, "ID", "vp-shot-made-with");
                builder.AddComponentParameter(217, "Image", shownImage);
                builder.CloseComponent();
            }

            // The takes are listed for the same start-image target that the prompt blocks send to,
            // which ties them to this shot's id.
            builder.OpenComponent<ReferenceTakes>(218);
            builder.AddComponentParameter(219, "Target", new TakeTarget(TakeTargetKind.StartImage, Draft._id));
            builder.AddComponentParameter(220, "IDPrefix", TakesID);
            builder.AddComponentParameter(221, "Subject", "the start image of shot " + Heading);
            builder.AddComponentParameter(222, "ShowMadeWith", false);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The dialog needs both the open flag and a start image on disk. If the image goes
        // missing, the dialog stops rendering while the flag stays set.
        if (_isFixUpOpen)
        {
            if (StartImage is { } fixUpImage)
            {
                builder.OpenComponent<FixUpPromptDialog>(223);
                builder.AddComponentParameter(224, "Title", "Fix-up prompt for shot " + Heading);
                builder.AddComponentParameter(225, "Storyboard", Storyboard);
                builder.AddComponentParameter(226, "ImageMediaItemID", fixUpImage._id);
                builder.AddComponentParameter(227, "People", FixUpPeople);
                builder.AddComponentParameter(228, "Target", new TakeTarget(TakeTargetKind.StartImage, Draft._id));
                builder.AddComponentParameter(229, "MediaByID", MediaByID);
                // Closing only clears the flag; the next render removes the dialog.
                builder.AddComponentParameter(230, "OnClose", EventCallback.Factory.Create(this, () => { _isFixUpOpen = false; }));
                builder.AddComponentParameter(231, "OnGoTo", EventCallback.Factory.Create<PromptAttachment>(this, GoFromFixUp));
                builder.CloseComponent();
            }
        }

        // The frame setup dialog is given the live Draft. Its saved copy goes to SaveMadeFrom,
        // which closes the dialog and commits the copy.
        if (_isFrameOpen)
        {
            builder.OpenComponent<StartFromFrameDialog>(232);
            builder.AddComponentParameter(233, "Storyboard", Storyboard);
            builder.AddComponentParameter(234, "Draft", Draft);
            builder.AddComponentParameter(235, "MediaByID", MediaByID);
            builder.AddComponentParameter(236, "OnClose", EventCallback.Factory.Create(this, () => { _isFrameOpen = false; }));
            builder.AddComponentParameter(237, "OnSaved", EventCallback.Factory.Create<Keyframe>(this, SaveMadeFrom));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Rebuilds every cached field the render reads: the reference columns, the prompt kind, the
    /// frame prompt, the made-from line, the references, the composed prompt and the check prompt.
    /// </summary>
    protected override void OnParametersSet()
    {
        // When all three inputs compare equal with == to the last ones used, the cached state is
        // kept and none of the lookups below run again.
        if (Draft == _composedFrom.Draft && Storyboard == _composedFrom.Storyboard && MediaByID == _composedFrom.MediaByID)
        {
            return;
        }

        _composedFrom = (Draft, Storyboard, MediaByID);
        // The columns are rebuilt from empty on each rebuild, so links that were removed do not
        // remain.
        _columns = [];
        // A shot marked as having no one on screen gets no character columns, even when character
        // links remain on the draft.
        if (!Draft.NoOneOnScreen)
        {
            foreach (var link in Draft.Characters)
            {
                var sheet = Storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == link.CharacterSheetID);
                if (sheet is null)
                {
                    // A link whose sheet is not in the storyboard is skipped without a column.
                    continue;
                }

                // A variant id that matches no variant on the sheet leaves variant null, so the
                // column falls back to the main look and the sheet's own reference image.
                var variant = link.CharacterVariantID is { } variantID
                    ? sheet.Variants.FirstOrDefault(candidate => candidate._id == variantID) : null;
                var name = sheet.FriendlyID;
                // For example, a sheet with FriendlyID "Mara" and an outfit of " red coat " gives
                // "Mara · red coat", and with no variant it gives "Mara · Main look".
                var caption = name + " · " + (variant is null ? "Main look" : variant.Outfit.Trim());
                // The variant's image is used over the sheet's; OnDisk turns an unknown or missing
                // item into null, which makes the column render as a missing slot.
                _columns.Add(new ReferenceColumn(sheet._id, false, name, caption, OnDisk(variant?.MediaItemID ?? sheet.ReferenceMediaItemID), variant is null
                    ? "Make one from the character sheet prompt" : "Make one from the outfit prompt"));
            }
        }

        var locationID = Draft.LocationID;
        // The location column is added only when the draft names a location that is found in the
        // storyboard; it always comes after the character columns.
        var location = locationID is { } spotID ? Storyboard.Locations.FirstOrDefault(candidate => candidate._id == spotID) : null;
        if (location is not null)
        {
            // The shot's view of the location when it has one, else the location's main picture.
            var view = KeyframeLocation.ViewOf(Storyboard, Draft);
            var caption = view is null ? location.Name : location.Name + " · " + view.Name;
            // The location gets the same text for name and caption, and it carries the view id so
            // GoTo opens the view and not the whole location.
            _columns.Add(new ReferenceColumn(location._id, true, caption, caption, OnDisk(view is null ? location.ReferenceMediaItemID : view.MediaItemID), view is null
                ? "Make one from the backdrop prompt" : "Make one from the view prompt", view?._id));
        }

        // The decided kind drives the waiting hint, and the frame, which may be null, becomes the
        // made-from prompt.
        var status = StartImagePrompt.Decide(Storyboard, Draft, MediaByID.Values);
        _promptKind = status.Kind;
        _frame = status.Frame;
        // Only the Unset kind leaves the shot on the composed path; any other kind builds the
        // made-from line, even when no frame prompt could be made.
        _madeFrom = status.Kind == StartImagePromptKind.Unset ? null : MadeFromLine.Of(Storyboard, Draft, MediaByID);
        if (_madeFrom is not null)
        {
            // On the made-from path the references come from the frame's attachments, or are empty
            // while waiting. The composed prompt is emptied so nothing stale remains.
            _references = _frame is not null ? ImagePromptReferences.Of(MediaByID.Values, _frame.Attachments) : [];
            _composed = "";
            _checkPrompt = PresentationQuickPrompts.CheckShotAgainstSheets(Storyboard, Draft, MediaByID.Values);
            // Returning here skips composing; the check prompt has already been set, as it is on
            // the composed path.
            return;
        }

        _references = ImagePromptReferences.Of(MediaByID.Values, KeyframeReferenceImages.Of(Storyboard, Draft));
        // Each reference's file name is paired with its label, which gives the composer the names
        // of the images to attach.
        var names = _references.Select(reference => new ReferenceImageName(MediaPaths.FileNameOf(reference.RelativePath), reference.Label)).ToList();
        // Handle is a cascading parameter and may be absent, in which case null extra lines are
        // passed. A change to Handle alone does not trigger a rebuild, because it is not one of
        // the three cached inputs.
        _composed = KeyframeImagePromptComposer.Compose(Storyboard, Draft, names, Handle?.ExtraPromptLines);
        _checkPrompt = PresentationQuickPrompts.CheckShotAgainstSheets(Storyboard, Draft, MediaByID.Values);
    }

    /// <summary>The waiting hint's reason marker, by the kind of prompt decided.</summary>
    private string WaitingReason => _promptKind switch
    {
        StartImagePromptKind.ChangeNotWritten => "say-what-changes",
        StartImagePromptKind.MakeSourceFirst => "make-source-first",
        _ => "pick-new-source",
    };

    /// <summary>The empty state's own words: the missing step the writer does next.</summary>
    private string WaitingText(MadeFromLine line) => _promptKind switch
    {
        StartImagePromptKind.ChangeNotWritten => "No prompt yet: say what changes.",
        StartImagePromptKind.MakeSourceFirst => "No prompt yet: make shot " + line.SourceName + "'s start image first.",
        _ => "No prompt yet: pick a new source or clear the link.",
    };

    /// <summary>The start-from-a-frame line: null when the shot isn't made from another image.</summary>
    private MadeFromLine _madeFrom;

    /// <summary>
    /// The frame prompt and the prompt kind last decided by StartImagePrompt.Decide in
    /// OnParametersSet.
    /// </summary>
    private FixUpPrompt _frame;
    private StartImagePromptKind _promptKind;

    /// <summary>
    /// Gives null for a null id, an id not in MediaByID, or an item marked missing; otherwise it
    /// gives the item. Columns, the review and the fix-up all use it.
    /// </summary>
    private MediaItem OnDisk(Guid? mediaItemID) => mediaItemID is { } id && MediaByID.TryGetValue(id, out var item) && !item.IsMissing ? item : null;

    /// <summary>
    /// Looked up again on each read, so every check in the render sees the draft's current image
    /// id.
    /// </summary>
    private MediaItem StartImage => OnDisk(Draft.ImageMediaItemID);

    /// <summary>
    /// On the composed path, blank words block writing. On the made-from path, a missing frame
    /// prompt blocks it. Otherwise the reason is null and writing is allowed.
    /// </summary>
    private string WriteDisabledReason => _madeFrom is null
        ? string.IsNullOrWhiteSpace(Prompt) ? WriteYourWordsFirst : null
        : _frame is null ? NoFramePromptYet : null;

    /// <summary>Closes the start-from-a-frame setup and commits the shot it saved.</summary>
    private async Task SaveMadeFrom(Keyframe copy)
    {
        // The dialog is closed and the focus queued before the commit is awaited, so the render
        // that follows the commit already has both.
        _isFrameOpen = false;
        // The panel and the selectors, in this order, go to the script after the next render: the
        // copy button in the new frame prompt block, then the made-from change control.
        _focusAfterRender = (PanelID, ["#" + FramePromptBlockID + " .vp-copy-button", "#vp-shot-made-from-change"]);
        await OnCommitNow.InvokeAsync(copy);
    }

    private async Task ClearMadeFrom()
    {
        // The link is cleared on a copy, so Draft is unchanged until the parent takes the
        // committed copy and passes it back.
        var copy = Draft.Copy();
        KeyframeMadeFrom.Clear(copy);
        _focusAfterRender = (PanelID, ["#" + StartFromFrameID]);
        await OnCommitNow.InvokeAsync(copy);
    }

    /// <summary>Sends focus to the prompt's copy control.</summary>
    private void Redo() => _focusAfterRender = (FramePromptBlockID, [".vp-copy-button"]);

    /// <summary>Opens the source shot's prompt section.</summary>
    private Task OpenSource()
    {
        // With no source shot, or with no workspace handle cascaded, nothing happens.
        var shot = _madeFrom?.SourceShot;
        return shot is null || Handle is null
            ? Task.CompletedTask
            : Handle.ShowShot(shot._id, ShotSection.Prompt);
    }

    /// <summary>Opens the sheet the clicked attachment came from.</summary>
    private Task GoFromAttachment(PromptAttachment attachment) => OnGoToCharacter.InvokeAsync(attachment.SubjectID);

    /// <summary>Runs the focus the last click asked for, once the panel holding it exists.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The positional pattern also checks for null, so the method returns when no focus is
        // pending.
        if (_focusAfterRender is not var (panel, selectors))
        {
            return;
        }

        // The request is cleared before awaiting the script; otherwise, because this method runs
        // after every render, later renders would move the focus again.
        _focusAfterRender = null;
        await Script.Invoke("focusFirstIn", panel, selectors);
    }

    /// <summary>The people the fix-up prompt names: none when the shot has no one on screen, every link otherwise.</summary>
    private IReadOnlyList<KeyframeCharacter> FixUpPeople => Draft.NoOneOnScreen ? [] : Draft.Characters.ToList();

    /// <summary>Opens the chat with the sheet check ready.</summary>
    private void CheckAgainstSheets() => Handle?.ShowChat();

    /// <summary>
    /// The dialog is closed before navigating, so it is not still open when the sheet is shown.
    /// </summary>
    private System.Threading.Tasks.Task GoFromFixUp(PromptAttachment attachment)
    {
        _isFixUpOpen = false;
        return OnGoToCharacter.InvokeAsync(attachment.SubjectID);
    }

    /// <summary>Opens the clicked column's page: the location view, the location or the sheet.</summary>
    private System.Threading.Tasks.Task GoTo(ReferenceColumn column) => column.ViewID is { } viewID
        ? OnGoToLocationView.InvokeAsync(viewID)
        : column.IsLocation ? OnGoToLocation.InvokeAsync(column.SubjectID) : OnGoToCharacter.InvokeAsync(column.SubjectID);

    /// <summary>Asks the host to reveal one image: its own message if the platform says no.</summary>
    private async Task Reveal(MediaItem image, int position)
    {
        // The old message is cleared and the clicked column recorded before the await, so the
        // render of this click already hides any earlier notice.
        _revealNotice = null;
        _revealNoticePosition = position;

        try
        {
            await OnReveal.InvokeAsync(image.RelativePath);
        }
        catch (Exception ex)
        {
            // Any exception from the host's reveal is turned into a message for this column, not
            // left to escape the click.
            _revealNotice = RevealNotShownException.Describe(ex);
        }
    }

    /// <summary>
    /// The page script that OnAfterRenderAsync calls to move focus.
    /// </summary>
    [Inject] private VideoProducerScript Script { get; set; }

    /// <summary>One reference image column: the sheet or location it comes from, its name and caption, the image when it is on disk, what to make when it is not, and the location view it shows, if any.</summary>
    private sealed record ReferenceColumn(Guid SubjectID, bool IsLocation, string Name, string Caption, MediaItem Image, string MakeFrom, Guid? ViewID = null);
}
