/*
 * Renders the clip stage of one shot card: the motion, camera and seconds inputs, the composed
 * video prompt with its quality chips and send button, notes on sound lines, the start and end
 * image thumbs, the output clip's link state and a collapsible More panel. The component keeps no
 * edited values of its own. Each input builds a new ShotFields with a `with` expression and raises
 * OnChanged, and the parent passes the result back in as parameters. The prompt sender is resolved
 * once in OnInitialized, and whether it also sends clips decides if the quality chips, Make it
 * full hints and automatic mode appear. Clear buttons set a focus flag that OnAfterRenderAsync
 * consumes once the parent has removed the item.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// One keyframe's output shot, its clip asset, its transition, and the video
/// prompt built for it.
/// </summary>
public partial class ShotClip : ComponentBase
{
    /// <summary>
    /// Public element IDs that the page and tests look up. The pick buttons pass their own ID
    /// (LinkID, ChangeID, EndPickID or EndChangeID) to OnPickAsset or OnPickEndImage, so the parent
    /// can tell which button opened the picker.
    /// </summary>
    public const string MotionID = "vp-shot-motion";
    public const string SecondsID = "vp-shot-seconds";
    public const string LinkID = "vp-shot-clip-link";
    public const string ChangeID = "vp-shot-clip-change";
    public const string SendID = "vp-shot-video-prompt-send";
    public const string DraftChipID = "vp-shot-clip-quality-draft";
    public const string FullChipID = "vp-shot-clip-quality-full";
    public const string EndPickID = "vp-shot-end-pick";
    public const string EndChangeID = "vp-shot-end-change";
    public const string EndClearID = "vp-shot-end-clear";
    // "Video made with" and its sound flag are per-shot, so they live on the
    // shot-stage card, not on the storyboard's Video prompt box.
    public const string VideoMadeWithID = "vp-shot-video-made-with";
    /// <summary>
    /// ID of the sound-effects checkbox in the More panel; its label and the hint's
    /// aria-describedby point at it.
    /// </summary>
    public const string AudioID = "vp-shot-audio";
    // The per-shot record of which storyboard sound lines were not carried into
    // this clip's prompt, so nobody has to spot the omission by comparing two
    // prompts by eye.
    public const string SoundRemovedID = "vp-shot-clip-sound-removed";
    /// <summary>
    /// ID of the paragraph listing sound lines kept in the prompt but worth a second look for
    /// music.
    /// </summary>
    public const string SoundFlaggedID = "vp-shot-clip-sound-flagged";
    // A linked draft wears a Draft tag and, beside Change…, a Make it full button
    // that re-renders the very same prompt at Full quality.
    public const string DraftBadgeID = "vp-shot-clip-draft";
    public const string MakeFullID = "vp-shot-clip-make-full";
    /// <summary>
    /// Both draft-age hints, the one for an unrecorded time and the one for a draft past the
    /// upgrade window, share this ID; their data-draft-age attribute tells them apart.
    /// </summary>
    public const string PastWindowID = "vp-shot-clip-past-window";
    /// <summary>
    /// ID of the paragraph that shows the reason the Make it full button reported, stored in
    /// _makeFullReason.
    /// </summary>
    public const string MakeFullReasonID = "vp-shot-clip-send-unavailable";
    /// <summary>
    /// Passed to TakeReviewPanel, which builds its own element IDs from it.
    /// </summary>
    public const string ReviewIDPrefix = "vp-shot-clip-review";
    /// <summary>
    /// Passed to AutomaticModeControl as the prefix for its element IDs.
    /// </summary>
    public const string AutomaticModeIDPrefix = "vp-shot-clip";
    public const string AutomationLevelID = "vp-shot-clip-automation-level";
    public const string MaxDraftsID = "vp-shot-clip-max-drafts";
    public const string MaxDraftsErrorID = "vp-shot-clip-max-drafts-error";

    /// <summary>
    /// Accessible name of the Draft chip, whose visible text is only "Draft"; the Full chip uses
    /// FullLabel for both its name and its text.
    /// </summary>
    private const string DraftLabel = "Draft (quick, low resolution, fewer credits)";
    private const string FullLabel = "Full (1080p)";

    /// <summary>
    /// Prompt hint shown under Full quality, and also whenever no clip sender exists, because
    /// Fields.ClipQuality then keeps whatever value it already had.
    /// </summary>
    private const string FullHint =
        "built for you: your words + motion, camera, seconds. Copy it for your video " +
        "generator, or send it.";
    /// <summary>
    /// Prompt hint shown while Draft is selected, unless a clip-disabled reason takes its place.
    /// </summary>
    private const string DraftHint =
        "Draft (quick, low resolution, fewer credits). A draft plus Make it full " +
        "costs more than one full render, so keep Draft for shots you are not sure of.";
    /// <summary>
    /// Passed as PromptWriteRow's DisabledReason while the keyframe's own Prompt is blank or
    /// whitespace, even though the row writes the composed text.
    /// </summary>
    private const string WriteShotWordsFirst =
        "Write what this shot shows under Start image first.";

    private (Keyframe Draft, Storyboard Storyboard, IReadOnlyDictionary<Guid, MediaItem> MediaByID) _composedFrom;
    /// <summary>
    /// Composed video prompt shown in the prompt block. Send buttons and the write row get it
    /// through a Func, so they read its value when they act rather than when they were rendered. It
    /// starts empty.
    /// </summary>
    private string _composed = "";
    /// <summary>
    /// Sound lines left out of the prompt; an empty list hides the "Removed…" paragraph, and the
    /// send buttons read it through a Func.
    /// </summary>
    private IReadOnlyList<string> _soundRemoved = [];
    /// <summary>
    /// Sound lines kept but flagged for checking; an empty list hides that paragraph.
    /// </summary>
    private IReadOnlyList<string> _soundFlagged = [];
    /// <summary>
    /// Start image thumb; null renders an empty wide slot and the "No start image yet" hint.
    /// </summary>
    private MediaItem? _start;
    /// <summary>
    /// End image thumb, whether it is this shot's own image or the next shot's; null renders an
    /// empty slot inside the drop zone.
    /// </summary>
    private MediaItem? _end;
    /// <summary>
    /// Explanation shown under the end image; the empty string hides the paragraph.
    /// </summary>
    private string _endMissingText = "";
    /// <summary>
    /// Number of the next shot, or null for the last shot. It drives EndSource, EndCaption,
    /// EndClearName and TransitionHint.
    /// </summary>
    private int? _nextNumber;
    /// <summary>
    /// Set by Clear so that focus moves to the Link clip… button after the re-render; see
    /// OnAfterRenderAsync.
    /// </summary>
    private bool _focusLinkAfterRender;
    /// <summary>
    /// Set by ClearEnd so that focus moves to the end image Pick… button after the re-render.
    /// </summary>
    private bool _focusEndPickAfterRender;
    /// <summary>
    /// Optional prompt sender; null when none is registered, and its ShortName then falls back to
    /// "the agent".
    /// </summary>
    private IImagePromptSender? _sender;
    // IClipPromptSender is cast from the resolved IImagePromptSender rather than
    // injected on its own, so the two resolutions agree on one object.
    private IClipPromptSender? _clipSender;

    /// <summary>
    /// Reason reported by the prompt's send button when it cannot send the clip; while set, it
    /// replaces the quality hint and the hint marker becomes "clip-unavailable".
    /// </summary>
    private string? _clipDisabledReason;
    /// <summary>
    /// Reason reported by the Make it full button; shown under the draft only while a clip sender
    /// exists.
    /// </summary>
    private string? _makeFullReason;

    /// <summary>
    /// Clock used to judge whether a draft is past the upgrade window; injecting TimeProvider lets
    /// the time be replaced.
    /// </summary>
    [Inject]
    private TimeProvider Time { get; set; } = null!;

    /// <summary>
    /// Used only to look up the optional IImagePromptSender; GetService returns null instead of
    /// throwing when nothing is registered.
    /// </summary>
    [Inject]
    private IServiceProvider Provider { get; set; } = null!;

    /// <summary>
    /// Runs the "focusElement" script after Clear and ClearEnd re-render.
    /// </summary>
    [Inject]
    private VideoProducerScript Script { get; set; } = null!;

    /// <summary>
    /// Workspace handle from an enclosing cascading value. It can be null, and
    /// IsAutomaticModeOffered checks for that before handing it to AutomaticModeControl.
    /// </summary>
    [CascadingParameter]
    public StoryboardWorkspaceHandle Handle { get; set; } = null!;

    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    /// <summary>
    /// The keyframe this shot belongs to. Its ID keys the end image drop zone, its Sequence names
    /// the prompt file and its Prompt gates the write row.
    /// </summary>
    [Parameter, EditorRequired]
    public Keyframe Draft { get; set; } = null!;

    /// <summary>
    /// The shot's editable values. This component never changes them in place; each edit raises
    /// OnChanged with a copy.
    /// </summary>
    [Parameter]
    public ShotFields Fields { get; set; } = ShotFields.Empty;

    [Parameter]
    public EventCallback<ShotFields> OnChanged { get; set; }

    /// <summary>
    /// Seconds as raw text. Every keystroke goes to OnDurationTyped and leaving the field raises
    /// OnDurationBlurred, so the parent decides when the text is parsed.
    /// </summary>
    [Parameter]
    public string DurationText { get; set; } = "";

    [Parameter]
    public EventCallback<string> OnDurationTyped { get; set; }

    [Parameter]
    public EventCallback OnDurationBlurred { get; set; }

    /// <summary>
    /// The linked clip's media item. Null or IsMissing sends BuildOutput to its "not in the media
    /// folder" branch when HasAssetID is true.
    /// </summary>
    [Parameter]
    public MediaItem? Asset { get; set; }

    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    /// <summary>
    /// Whether the shot records a clip ID at all, kept apart from Asset. No ID gives the Link clip…
    /// button; an ID with a present Asset gives the linked row; an ID with a null or missing Asset
    /// gives the missing-file row.
    /// </summary>
    [Parameter]
    public bool HasAssetID { get; set; }

    /// <summary>
    /// Disables every pick, change and clear button while true.
    /// </summary>
    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>
    /// Receives the ID of the button that asked for a clip picker.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnPickAsset { get; set; }

    [Parameter]
    public EventCallback OnClearAsset { get; set; }

    [Parameter]
    public EventCallback<string> OnPickEndImage { get; set; }

    [Parameter]
    public EventCallback OnClearEndImage { get; set; }

    /// <summary>
    /// Forwarded unchanged to PromptWriteRow's OnReveal.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    /// <summary>
    /// Whether the More panel is open. The parent owns it; the toggle button only raises
    /// OnToggleMore.
    /// </summary>
    [Parameter]
    public bool IsMoreOpen { get; set; }

    [Parameter]
    public EventCallback OnToggleMore { get; set; }

    /// <summary>
    /// True only for a linked item whose file is present; a null Asset fails the pattern.
    /// </summary>
    private bool HasAsset => Asset is { IsMissing: false };
    /// <summary>
    /// True only when the present asset has a Take marked as a draft; a null Take makes it false.
    /// </summary>
    private bool IsDraftAsset => HasAsset && Asset?.Take is { IsDraft: true };

    /// <summary>
    /// File name of the linked clip, or "" when Asset is null, so the missing-file text then ends
    /// with "· ".
    /// </summary>
    private string AssetName => Asset is null ? "" : MediaPaths.FileNameOf(Asset.RelativePath);

    /// <summary>
    /// Where the end thumb comes from, as a state a test can read off the element:
    /// this shot's own end image, the next shot's image, or nothing at all.
    /// </summary>
    private string EndSource => HasOwnEndImage ? "own" : _nextNumber is not null ? "next" : "none";

    /// <summary>
    /// One word says which end this is: the shot's own image, or the next shot's
    /// image that the clip ends on.
    /// </summary>
    private string EndCaption => HasOwnEndImage
        ? "End · own image"
        : _nextNumber is { } number ? $"End · Shot {number}" : "End";

    /// <summary>Clear's aria-name: this shot's own end image, or nothing at all.</summary>
    private string EndClearName => _nextNumber is { } number
        ? $"Clear the end image; Shot {number}'s image is used instead"
        : "Clear the end image; the clip has no end image";

    /// <summary>
    /// Whichever agent sends the prompts, named once rather than as the word
    /// <c>Weiss</c>.
    /// </summary>
    private string AgentShortName => _sender?.ShortName ?? "the agent";

    /// <summary>
    /// A clip-disabled reason from the send button takes priority over both quality hints.
    /// </summary>
    private string PromptHint =>
        _clipDisabledReason ?? (Fields.ClipQuality == ClipQuality.Draft ? DraftHint : FullHint);

    // What the page and the click test read off the prompt element, so moving a
    // hint's wording never changes which hint the composer rendered.
    private string PromptHintMarker => _clipDisabledReason is null
        ? Fields.ClipQuality == ClipQuality.Draft ? "draft" : "full"
        : "clip-unavailable";

    /// <summary>
    /// aria-checked needs the literal strings; a bool false would make Blazor leave the attribute
    /// out altogether.
    /// </summary>
    private string IsChecked(ClipQuality quality) => Fields.ClipQuality == quality ? "true" : "false";

    /// <summary>
    /// Needs a cascaded handle. With a clip sender, the control appears only while Draft is chosen:
    /// choosing Full hides it and choosing Draft shows it again. Without a clip sender, it shows
    /// whenever the handle exists.
    /// </summary>
    private bool IsAutomaticModeOffered => Handle is not null &&
        (_clipSender is null || Fields.ClipQuality == ClipQuality.Draft);

    /// <summary>
    /// The storyboard's own "Video made with", used as the placeholder so an empty
    /// field still has something to aim at without pre-filling the value.
    /// </summary>
    private string? DefaultVideoTool => Storyboard.BasePrompt.VideoMadeWith is { } tool && !string.IsNullOrWhiteSpace(tool)
        ? tool.Trim()
        : null;

    private IReadOnlyList<string> VideoToolSuggestions => VideoToolNames.Of(Storyboard, MediaByID.Values);

    /// <summary>
    /// The blank-field rule changes with DefaultVideoTool: a blank field follows the storyboard
    /// default when one exists, and otherwise the agent picks a tool.
    /// </summary>
    private string VideoMadeWithHint => DefaultVideoTool is not null
        ? "The video tool's name, as you call it. Blank follows the storyboard default."
        : "The video tool's name, as you call it. Blank lets " + AgentShortName +
          " pick a suitable one and say which.";

    /// <summary>
    /// For shot 2 of 5, _nextNumber is 3 and the hint names shot 3; null means this shot ends the
    /// video.
    /// </summary>
    private string TransitionHint => _nextNumber is { } number
        ? $"The transition leads into shot {number}."
        : "This is the last shot, so the transition is the video's ending.";

    /// <summary>
    /// Sequence numbers are fixed literals shared across the Build* helpers. Each helper uses its
    /// own range: 0–16 motion, 18–45 camera and seconds, 47–88 prompt, 89–100 sound notes, 101–276
    /// images and output, 277–348 More panel. A new element needs a number no other frame in this
    /// component uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-shot-section vp-shot-clip");
        BuildMotion(builder);
        builder.AddMarkupContent(17, "\n    ");
        BuildCameraAndSeconds(builder);
        builder.AddMarkupContent(46, "\n    ");
        BuildPrompt(builder);
        BuildSoundNotes(builder);

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "vp-shot-clip-images");
        BuildStartImage(builder);
        builder.AddMarkupContent(122, "\n        ");
        BuildEndImage(builder);
        builder.AddMarkupContent(176, "\n        ");
        BuildOutput(builder);
        builder.CloseElement();

        // The closed panel is left out of the DOM, not hidden, so its inputs do not exist until
        // IsMoreOpen is true.
        if (IsMoreOpen)
            BuildMorePanel(builder);

        builder.CloseElement();
    }

    private void BuildMotion(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-field");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "for", MotionID);
        builder.AddContent(6, "Motion");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "textarea");
        builder.AddAttribute(9, "id", MotionID);
        builder.AddAttribute(10, "class", "vp-input vp-textarea");
        builder.AddAttribute(11, "rows", "2");
        builder.AddAttribute(12, "aria-describedby", "vp-shot-motion-hint");
        builder.AddAttribute(13, "value", Fields.Motion);
        // Raises OnChanged on every keystroke with a copy of Fields in which only Motion is
        // replaced.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(Fields with { Motion = Text(e) })));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");
        builder.AddMarkupContent(16, "<p id=\"vp-shot-motion-hint\" class=\"vp-hint\">What moves in the shot, and how.</p>");
        builder.CloseElement();
    }

    private void BuildCameraAndSeconds(RenderTreeBuilder builder)
    {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "vp-field-row vp-shot-camera-row");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "vp-field");
        builder.AddMarkupContent(22, "<label for=\"vp-shot-camera\">Camera movement</label>\n            ");
        // Camera movement is free text with suggestions; every value the box reports goes straight
        // into Fields.
        builder.OpenComponent<SuggestionBox>(23);
        builder.AddComponentParameter(24, "ID", "vp-shot-camera");
        builder.AddComponentParameter(25, "Label", "Camera movement");
        builder.AddComponentParameter(26, "Suggestions", CameraSuggestions.Movements);
        builder.AddComponentParameter(27, "Value", Fields.CameraMovement);
        builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this,
            text => Change(Fields with { CameraMovement = text })));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n        ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "vp-field");
        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "for", SecondsID);
        builder.AddContent(34, "Seconds");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n            ");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "id", SecondsID);
        builder.AddAttribute(38, "class", "vp-input");
        builder.AddAttribute(39, "type", "number");
        // step and min are browser-side hints only: oninput still passes whatever text was typed,
        // such as "0.2" or "", to OnDurationTyped.
        builder.AddAttribute(40, "step", "0.5");
        builder.AddAttribute(41, "min", "0.5");
        builder.AddAttribute(42, "inputmode", "decimal");
        builder.AddAttribute(43, "value", DurationText);
        builder.AddAttribute(44, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => OnDurationTyped.InvokeAsync(Text(e))));
        // Wraps the parent's callback so a blur reaches it without the focus event data.
        builder.AddAttribute(45, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnDurationBlurred));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildPrompt(RenderTreeBuilder builder)
    {
        // The two action fragments are rendered inside ShotPromptBlock. Their sequence numbers
        // (54–79 and 81–88) are kept apart from this frame's own (53 and 80).
        builder.OpenComponent<ShotPromptBlock>(47);
        builder.AddComponentParameter(48, "Title", "Video prompt");
        builder.AddComponentParameter(49, "Text", _composed);
        builder.AddComponentParameter(50, "BodyID", "vp-shot-video-prompt");
        builder.AddComponentParameter(51, "Hint", PromptHint);
        builder.AddComponentParameter(52, "HintMarker", PromptHintMarker);
        builder.AddComponentParameter(53, "LeadingActions", (RenderFragment)BuildLeadingActions);
        builder.AddComponentParameter(80, "TrailingActions", (RenderFragment)BuildTrailingActions);
        builder.CloseComponent();
    }

    private void BuildLeadingActions(RenderTreeBuilder builder)
    {
        // Quality chips appear only when the resolved sender can also send clips.
        if (_clipSender is not null)
        {
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "vp-chip-bar vp-shot-clip-quality");
            builder.AddAttribute(56, "role", "radiogroup");
            builder.AddAttribute(57, "aria-label", "Clip quality");

            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "id", DraftChipID);
            builder.AddAttribute(61, "class", "vp-chip");
            builder.AddAttribute(62, "role", "radio");
            builder.AddAttribute(63, "aria-checked", IsChecked(ClipQuality.Draft));
            builder.AddAttribute(64, "aria-label", DraftLabel);
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ChooseQuality(ClipQuality.Draft)));
            builder.AddContent(66, "Draft");
            builder.CloseElement();

            builder.AddMarkupContent(67, "\n                    ");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "id", FullChipID);
            builder.AddAttribute(71, "class", "vp-chip");
            builder.AddAttribute(72, "role", "radio");
            builder.AddAttribute(73, "aria-checked", IsChecked(ClipQuality.Full));
            builder.AddAttribute(74, "aria-label", FullLabel);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ChooseQuality(ClipQuality.Full)));
            builder.AddContent(76, FullLabel);
            builder.CloseElement();

            builder.CloseElement();
        }

        if (IsAutomaticModeOffered)
        {
            builder.OpenComponent<AutomaticModeControl>(77);
            builder.AddComponentParameter(78, "Handle", Handle);
            builder.AddComponentParameter(79, "IDPrefix", AutomaticModeIDPrefix);
            builder.CloseComponent();
        }
    }

    private void BuildTrailingActions(RenderTreeBuilder builder)
    {
        // Send button for the composed prompt. It reports why it cannot send the clip through
        // ClipReasonChanged; because the callback is created with this component as receiver, the
        // component re-renders and PromptHint picks up the reason.
        builder.OpenComponent<SendClipToWeissButton>(81);
        builder.AddComponentParameter(82, "ID", SendID);
        builder.AddComponentParameter(83, "Text", new Func<string>(() => _composed));
        builder.AddComponentParameter(84, "Shot", Draft);
        builder.AddComponentParameter(85, "Subject", "the video prompt");
        builder.AddComponentParameter(86, "SoundRemoved", new Func<IReadOnlyList<string>>(() => _soundRemoved));
        builder.AddComponentParameter(87, "CopyStyle", CopyButtonStyle.Primary);
        builder.AddComponentParameter(88, "ClipDisabledReasonChanged",
            EventCallback.Factory.Create<string>(this, ClipReasonChanged));
        builder.CloseComponent();
    }

    private void BuildSoundNotes(RenderTreeBuilder builder)
    {
        // The data attribute carries the count, so a page or test can read how many lines were
        // removed without parsing the text.
        if (_soundRemoved.Count > 0)
        {
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "id", SoundRemovedID);
            builder.AddAttribute(91, "class", "vp-hint");
            builder.AddAttribute(92, "data-sound-removed", _soundRemoved.Count);
            builder.AddContent(93, "Removed so no music is asked for: ");
            builder.AddContent(94, string.Join("; ", _soundRemoved));
            builder.CloseElement();
        }

        if (_soundFlagged.Count > 0)
        {
            builder.OpenElement(95, "p");
            builder.AddAttribute(96, "id", SoundFlaggedID);
            builder.AddAttribute(97, "class", "vp-hint");
            builder.AddAttribute(98, "data-sound-flagged", _soundFlagged.Count);
            builder.AddContent(99, "Check this is not asking for music: ");
            builder.AddContent(100, string.Join("; ", _soundFlagged));
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Start image column; its caption adds " · " and the file name only when a start image is set.
    /// </summary>
    private void BuildStartImage(RenderTreeBuilder builder)
    {
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "vp-shot-clip-image");
        builder.AddAttribute(105, "aria-labelledby", "vp-shot-clip-start-h");

        builder.OpenElement(106, "span");
        builder.AddAttribute(107, "id", "vp-shot-clip-start-h");
        builder.AddAttribute(108, "class", "vp-shot-reference-caption");
        builder.AddContent(109, "Start");
        builder.AddContent(110, _start is null ? "" : " · " + MediaPaths.FileNameOf(_start.RelativePath));
        builder.CloseElement();

        if (_start is null)
        {
            builder.AddMarkupContent(111, "<div class=\"vp-shot-reference-slot is-wide\"></div>\n                ");
            builder.OpenElement(112, "p");
            builder.AddAttribute(113, "id", "vp-shot-clip-start-missing");
            builder.AddAttribute(114, "class", "vp-hint");
            builder.AddContent(115, "No start image yet. Pick one on the picture.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "vp-shot-clip-thumb");
            builder.OpenComponent<MediaThumb>(118);
            builder.AddComponentParameter(119, "RelativePath", _start.RelativePath);
            builder.AddComponentParameter(120, "Kind", _start.Kind);
            builder.AddComponentParameter(121, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildEndImage(RenderTreeBuilder builder)
    {
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "vp-shot-clip-image");
        builder.AddAttribute(125, "aria-labelledby", "vp-shot-clip-end-h");

        builder.OpenElement(126, "span");
        builder.AddAttribute(127, "id", "vp-shot-clip-end-h");
        builder.AddAttribute(128, "class", "vp-shot-reference-caption");
        builder.AddAttribute(129, "data-end-source", EndSource);
        builder.AddContent(130, EndCaption);
        builder.CloseElement();

        builder.AddMarkupContent(131, "\n            ");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "vp-shot-clip-end-drop");
        // The drop zone is keyed to this keyframe's ID, so media dropped here becomes this shot's
        // end image. The refusal text is for items that are not media.
        builder.AddAttribute(134, "data-drag-zone", DragZones.KeyframeEndImage(Draft._id));
        builder.AddAttribute(135, "data-axis", "none");
        builder.AddAttribute(136, "data-drag-accepts", "media");
        builder.AddAttribute(137, "data-drag-refusal", "Keyframes take images");
        if (_end is null)
        {
            builder.AddMarkupContent(138, "<div class=\"vp-shot-reference-slot is-wide\"></div>");
        }
        else
        {
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "vp-shot-clip-thumb");
            builder.OpenComponent<MediaThumb>(141);
            builder.AddComponentParameter(142, "RelativePath", _end.RelativePath);
            builder.AddComponentParameter(143, "Kind", _end.Kind);
            builder.AddComponentParameter(144, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_endMissingText.Length > 0)
        {
            builder.OpenElement(145, "p");
            builder.AddAttribute(146, "id", "vp-shot-clip-end-missing");
            builder.AddAttribute(147, "class", "vp-hint");
            builder.AddContent(148, _endMissingText);
            builder.CloseElement();
        }

        builder.OpenElement(149, "span");
        builder.AddAttribute(150, "class", "vp-shot-link-buttons vp-shot-end-buttons");
        // Pick… shows when the shot has no own end image, including when the thumb is the next
        // shot's image, and also when an own image is recorded but _end is null. In that last case
        // Pick… and Clear appear together. Change… needs both the own image and a thumb.
        if (!HasOwnEndImage || _end is null)
        {
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "type", "button");
            builder.AddAttribute(153, "id", EndPickID);
            builder.AddAttribute(154, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(155, "aria-label", "Pick this shot's own end image");
            builder.AddAttribute(156, "disabled", IsBusy);
            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnPickEndImage.InvokeAsync(EndPickID)));
            builder.AddContent(158, "Pick…");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "type", "button");
            builder.AddAttribute(161, "id", EndChangeID);
            builder.AddAttribute(162, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(163, "aria-label", "Change this shot's own end image");
            builder.AddAttribute(164, "disabled", IsBusy);
            builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnPickEndImage.InvokeAsync(EndChangeID)));
            builder.AddContent(166, "Change…");
            builder.CloseElement();
        }

        // Clear shows only for an own end image. The title is its file name from MediaByID; an
        // unknown ID gives null, and Blazor then leaves the attribute out.
        if (HasOwnEndImage)
        {
            builder.OpenElement(167, "button");
            builder.AddAttribute(168, "type", "button");
            builder.AddAttribute(169, "id", EndClearID);
            builder.AddAttribute(170, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(171, "aria-label", EndClearName);
            builder.AddAttribute(172, "title", MediaFileName(Draft.EndImageMediaItemID));
            builder.AddAttribute(173, "disabled", IsBusy);
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearEnd));
            builder.AddContent(175, "Clear");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Output group. LinkID serves as this wrapper's class and as the Link clip… button's ID.
    /// </summary>
    private void BuildOutput(RenderTreeBuilder builder)
    {
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", LinkID);
        builder.AddAttribute(179, "role", "group");
        builder.AddAttribute(180, "aria-label", "Output Shot");

        // No clip recorded: an unmet mark plus a single Link clip… button.
        if (!HasAssetID)
        {
            builder.OpenComponent<MetMark>(181);
            builder.AddComponentParameter(182, "IsMet", false);
            builder.AddComponentParameter(183, "Text", "Clip missing · drop it on the picture");
            builder.CloseComponent();
            builder.AddMarkupContent(184, "\n                ");
            builder.OpenElement(185, "button");
            builder.AddAttribute(186, "type", "button");
            builder.AddAttribute(187, "id", LinkID);
            builder.AddAttribute(188, "class", "vp-btn");
            builder.AddAttribute(189, "disabled", IsBusy);
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnPickAsset.InvokeAsync(LinkID)));
            builder.AddContent(191, "Link clip…");
            builder.CloseElement();
        }
        else if (HasAsset)
        {
            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "vp-shot-clip-linked-row");
            builder.OpenComponent<MetMark>(194);
            builder.AddComponentParameter(195, "IsMet", true);
            builder.AddComponentParameter(196, "Text", "Clip linked · " + AssetName);
            builder.CloseComponent();
            // The Draft tag sits inside the linked row, beside the clip's file name.
            if (IsDraftAsset)
            {
                builder.OpenElement(197, "span");
                builder.AddAttribute(198, "id", DraftBadgeID);
                builder.AddAttribute(199, "class", "vp-take-draft");
                builder.AddContent(200, "Draft");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(201, "\n                ");
            builder.OpenComponent<TakeReviewPanel>(202);
            builder.AddComponentParameter(203, "Item", Asset);
            builder.AddComponentParameter(204, "IDPrefix", ReviewIDPrefix);
            builder.CloseComponent();

            builder.AddMarkupContent(205, "\n                ");
            builder.OpenElement(206, "span");
            builder.AddAttribute(207, "class", "vp-shot-link-buttons");
            // Make it full resends the same composed prompt with the draft item as
            // DraftToMakeFull. Its own disabled reason goes to _makeFullReason, kept apart from
            // the prompt's reason.
            if (IsDraftAsset)
            {
                builder.OpenComponent<SendClipToWeissButton>(208);
                builder.AddComponentParameter(209, "ID", MakeFullID);
                builder.AddComponentParameter(210, "Text", new Func<string>(() => _composed));
                builder.AddComponentParameter(211, "Shot", Draft);
                builder.AddComponentParameter(212, "Subject", "Make the draft of shot " + Draft.ShotName() + " full");
                builder.AddComponentParameter(213, "Label", "Make it full");
                builder.AddComponentParameter(214, "IsSolid", true);
                builder.AddComponentParameter(215, "DraftToMakeFull", Asset);
                builder.AddComponentParameter(216, "SoundRemoved", new Func<IReadOnlyList<string>>(() => _soundRemoved));
                builder.AddComponentParameter(217, "ClipDisabledReasonChanged",
                    EventCallback.Factory.Create<string>(this, MakeFullReasonChanged));
                builder.CloseComponent();
            }
            builder.OpenElement(218, "button");
            builder.AddAttribute(219, "type", "button");
            builder.AddAttribute(220, "id", ChangeID);
            // For a draft, Change… turns ghost, so Make it full is the only solid button in the
            // row.
            builder.AddAttribute(221, "class", "vp-btn " + (IsDraftAsset ? "vp-btn-ghost " : "") + "vp-btn-tiny");
            builder.AddAttribute(222, "disabled", IsBusy);
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnPickAsset.InvokeAsync(ChangeID)));
            builder.AddContent(224, "Change…");
            builder.CloseElement();
            builder.AddMarkupContent(225, "\n                    ");
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "type", "button");
            builder.AddAttribute(228, "id", "vp-shot-clip-clear");
            builder.AddAttribute(229, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(230, "aria-label", "Clear the clip");
            builder.AddAttribute(231, "disabled", IsBusy);
            builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddContent(233, "Clear");
            builder.CloseElement();
            builder.CloseElement();

            // Age hints and the Make it full reason show only for a draft and only when a clip
            // sender exists.
            if (IsDraftAsset && _clipSender is not null)
            {
                // IsDraftAsset already requires a non-null Asset with a non-null Take, so neither
                // can be null here.
                var take = Asset!.Take!;
                // A draft with no recorded time is treated like one past the window: the hint says
                // the shot renders again.
                if (take.MadeAt is null)
                {
                    builder.OpenElement(234, "p");
                    builder.AddAttribute(235, "id", PastWindowID);
                    builder.AddAttribute(236, "class", "vp-hint");
                    builder.AddAttribute(237, "data-draft-age", "unrecorded");
                    builder.AddContent(238, "This draft has no recorded time, so Make it full renders the shot again at full quality.");
                    builder.CloseElement();
                }
                else if (DraftUpgradeWindow.IsPast(take.MadeAt, Time.GetUtcNow()))
                {
                    builder.OpenElement(239, "p");
                    builder.AddAttribute(240, "id", PastWindowID);
                    builder.AddAttribute(241, "class", "vp-hint");
                    builder.AddAttribute(242, "data-draft-age", "past-window");
                    builder.AddContent(243, "This draft is more than ");
                    // Prints TimeSpan.Days, the whole-day part of the window.
                    builder.AddContent(244, DraftUpgradeWindow.Span.Days);
                    builder.AddContent(245, " days old, so Make it full renders the shot again at full quality.");
                    builder.CloseElement();
                }

                if (_makeFullReason is not null)
                {
                    builder.OpenElement(246, "p");
                    builder.AddAttribute(247, "id", MakeFullReasonID);
                    builder.AddAttribute(248, "class", "vp-composed-write-reason");
                    builder.AddContent(249, _makeFullReason);
                    builder.CloseElement();
                }
            }
        }
        else
        {
            // A clip is recorded but its item is null or missing: no review panel and no Make it
            // full, only Change… and Clear.
            builder.OpenComponent<MetMark>(250);
            builder.AddComponentParameter(251, "IsMet", false);
            builder.AddComponentParameter(252, "Text", "Clip file is not in the media folder · " + AssetName);
            builder.CloseComponent();
            builder.AddMarkupContent(253, "\n                ");
            builder.OpenElement(254, "span");
            builder.AddAttribute(255, "class", "vp-shot-link-buttons");
            builder.OpenElement(256, "button");
            builder.AddAttribute(257, "type", "button");
            builder.AddAttribute(258, "id", ChangeID);
            builder.AddAttribute(259, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(260, "disabled", IsBusy);
            builder.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnPickAsset.InvokeAsync(ChangeID)));
            builder.AddContent(262, "Change…");
            builder.CloseElement();
            builder.AddMarkupContent(263, "\n                    ");
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "type", "button");
            builder.AddAttribute(266, "id", "vp-shot-clip-clear");
            builder.AddAttribute(267, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(268, "aria-label", "Clear the clip");
            builder.AddAttribute(269, "disabled", IsBusy);
            builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddContent(271, "Clear");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The More toggle renders in every output branch. ControlsID names the panel that
        // BuildMorePanel renders while open.
        builder.OpenComponent<ShotMoreButton>(272);
        builder.AddComponentParameter(273, "ID", "vp-shot-clip-more");
        builder.AddComponentParameter(274, "ControlsID", "vp-shot-clip-more-panel");
        builder.AddComponentParameter(275, "IsOpen", IsMoreOpen);
        builder.AddComponentParameter(276, "OnToggle", EventCallback.Factory.Create(this, OnToggleMore));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Extra per-shot settings: transition, "Video made with", the sound-effects flag and the row
    /// that writes the prompt to a file.
    /// </summary>
    private void BuildMorePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "id", "vp-shot-clip-more-panel");
        builder.AddAttribute(279, "class", "vp-shot-more-panel");

        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "vp-field");
        builder.AddMarkupContent(282, "<label for=\"vp-shot-transition\">Transition</label>\n                ");
        builder.OpenElement(283, "input");
        builder.AddAttribute(284, "id", "vp-shot-transition");
        builder.AddAttribute(285, "class", "vp-input");
        builder.AddAttribute(286, "type", "text");
        builder.AddAttribute(287, "autocomplete", "off");
        builder.AddAttribute(288, "placeholder", "Such as a hard cut or a slow fade");
        builder.AddAttribute(289, "aria-describedby", "vp-shot-transition-hint");
        // Like Motion, each keystroke raises OnChanged with only Transition replaced.
        builder.AddAttribute(290, "value", Fields.Transition);
        builder.AddAttribute(291, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(Fields with { Transition = Text(e) })));
        builder.CloseElement();
        builder.AddMarkupContent(292, "\n                ");
        builder.OpenElement(293, "p");
        builder.AddAttribute(294, "id", "vp-shot-transition-hint");
        builder.AddAttribute(295, "class", "vp-hint");
        builder.AddContent(296, TransitionHint);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(297, "\n            ");
        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "vp-field-row vp-shot-clip-ask-row");

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "vp-field");
        builder.OpenElement(302, "label");
        builder.AddAttribute(303, "for", VideoMadeWithID);
        builder.AddContent(304, "Video made with");
        builder.CloseElement();
        builder.AddMarkupContent(305, "\n                    ");
        builder.OpenComponent<SuggestionBox>(306);
        builder.AddComponentParameter(307, "ID", VideoMadeWithID);
        builder.AddComponentParameter(308, "Label", "Video made with");
        builder.AddComponentParameter(309, "Suggestions", VideoToolSuggestions);
        builder.AddComponentParameter(310, "Value", Fields.VideoMadeWith);
        // A null placeholder, when the storyboard has no default, leaves the box without one.
        builder.AddComponentParameter(311, "Placeholder", DefaultVideoTool);
        builder.AddComponentParameter(312, "DescribedBy", "vp-shot-video-made-with-hint");
        builder.AddComponentParameter(313, "ValueChanged", EventCallback.Factory.Create<string>(this,
            text => Change(Fields with { VideoMadeWith = text })));
        builder.CloseComponent();
        builder.AddMarkupContent(314, "\n                    ");
        builder.OpenElement(315, "p");
        builder.AddAttribute(316, "id", "vp-shot-video-made-with-hint");
        builder.AddAttribute(317, "class", "vp-hint");
        builder.AddContent(318, VideoMadeWithHint);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(319, "\n                ");
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "vp-field vp-shot-audio-field");
        builder.OpenElement(322, "span");
        builder.AddAttribute(323, "class", "vp-shot-audio-check");
        builder.OpenElement(324, "input");
        builder.AddAttribute(325, "id", AudioID);
        builder.AddAttribute(326, "type", "checkbox");
        builder.AddAttribute(327, "aria-describedby", "vp-shot-audio-hint");
        // The checkbox shows Fields.WithAudio; its changes go through AudioChanged.
        builder.AddAttribute(328, "checked", Fields.WithAudio);
        builder.AddAttribute(329, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AudioChanged));
        builder.CloseElement();
        builder.AddMarkupContent(330, "\n                        ");
        builder.OpenElement(331, "label");
        builder.AddAttribute(332, "for", AudioID);
        builder.AddContent(333, "Sound effects (no music)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(334, "\n                    ");
        builder.OpenElement(335, "p");
        builder.AddAttribute(336, "id", "vp-shot-audio-hint");
        builder.AddAttribute(337, "class", "vp-hint");
        builder.AddContent(338, "Describe two to four sound effects in the shot's action; never music. Off unless turned on here; if the tool cannot be silent, ");
        builder.AddContent(339, AgentShortName);
        builder.AddContent(340, " says so.");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(341, "\n            ");
        builder.OpenComponent<PromptWriteRow>(342);
        builder.AddComponentParameter(343, "IDPrefix", "vp-shot-video-write");
        builder.AddComponentParameter(344, "StoryboardID", Storyboard._id);
        // The file name is derived from the keyframe's Sequence, so each shot writes its own
        // prompt file.
        builder.AddComponentParameter(345, "FileName", PromptFileNames.ForKeyframe(Draft.Sequence));
        builder.AddComponentParameter(346, "Text", new Func<string>(() => _composed));
        builder.AddComponentParameter(347, "DisabledReason",
            string.IsNullOrWhiteSpace(Draft.Prompt) ? WriteShotWordsFirst : null);
        builder.AddComponentParameter(348, "OnReveal", EventCallback.Factory.Create<string>(this, OnReveal));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the sender once per component instance. The `as` casts make _clipSender non-null
    /// only when that same object also implements IClipPromptSender.
    /// </summary>
    protected override void OnInitialized()
    {
        _sender = Provider.GetService(typeof(IImagePromptSender)) as IImagePromptSender;
        _clipSender = _sender as IClipPromptSender;
    }

    /// <summary>
    /// File name for a media ID, or null when the ID is null or not in MediaByID. A missing file
    /// still yields its name.
    /// </summary>
    private string? MediaFileName(Guid? mediaItemID) =>
        mediaItemID is { } id && MediaByID.TryGetValue(id, out var item) ? MediaPaths.FileNameOf(item.RelativePath) : null;

    /// <summary>
    /// Clicking the chip that is already checked raises nothing, so the parent does not receive a
    /// copy with nothing changed.
    /// </summary>
    private Task ChooseQuality(ClipQuality quality) =>
        quality == Fields.ClipQuality ? Task.CompletedTask : Change(Fields with { ClipQuality = quality });

    /// <summary>
    /// Invoked through EventCallbacks created with this component as receiver, so setting the field
    /// is enough: the callback re-renders the component.
    /// </summary>
    private void ClipReasonChanged(string? reason) => _clipDisabledReason = reason;

    private void MakeFullReasonChanged(string? reason) => _makeFullReason = reason;

    /// <summary>
    /// Awaits the parent's clear before setting the flag. StateHasChanged then forces a render, so
    /// OnAfterRenderAsync runs and can focus Pick….
    /// </summary>
    private async Task ClearEnd()
    {
        await OnClearEndImage.InvokeAsync();
        _focusEndPickAfterRender = true;
        StateHasChanged();
    }

    /// <summary>
    /// Like MediaFileName, but it also rejects items whose file is missing, giving null for a null
    /// ID, an unknown ID or a missing file.
    /// </summary>
    private MediaItem? ImageOf(Guid? mediaItemID) =>
        mediaItemID is { } id && MediaByID.TryGetValue(id, out var item) && !item.IsMissing
            ? item
            : null;

    /// <summary>
    /// Same pattern as ClearEnd, ending with the Link clip… button in focus.
    /// </summary>
    private async Task Clear()
    {
        await OnClearAsset.InvokeAsync();
        _focusLinkAfterRender = true;
        StateHasChanged();
    }

    /// <summary>
    /// Each flag is consumed only once its button exists. The end flag waits until HasOwnEndImage
    /// is false, and the link flag waits until HasAssetID is false. If the parent has not yet
    /// removed the item, the flag survives and is tried again on the next render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusEndPickAfterRender && !HasOwnEndImage)
        {
            _focusEndPickAfterRender = false;
            await Script.Invoke("focusElement", EndPickID);
        }

        // The early return guards only the link focus; the end image focus above has already run.
        if (!_focusLinkAfterRender || HasAssetID)
            return;

        _focusLinkAfterRender = false;
        await Script.Invoke("focusElement", LinkID);
    }

    /// <summary>
    /// A null event value becomes "", so the fields never receive null text.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? "";

    /// <summary>
    /// Every edit goes through here, so OnChanged carries the whole updated ShotFields rather than
    /// a single field.
    /// </summary>
    private Task Change(ShotFields fields) => OnChanged.InvokeAsync(fields);

    /// <summary>
    /// Only a boxed true counts as checked; null or any other value sets WithAudio to false.
    /// </summary>
    private Task AudioChanged(ChangeEventArgs e) => Change(Fields with { WithAudio = e.Value is true });
}
