/*
 * Lets the user choose where a storyboard shot starts from (another shot's start image, the shot's
 * own image, or a project image picked through a media picker) and write what to change, then
 * hands back an updated keyframe. OnParametersSet seeds the private fields from Draft once per
 * draft id. The render methods read those fields through computed properties such as Source and
 * DisabledReason. The event handlers change the fields and Blazor re-renders. Save builds a source
 * from the current choice and passes it to KeyframeMadeFrom.Set on a copy of Draft, then raises
 * OnSaved with that copy only when Set returns no refusal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The "Start this shot from …" dialog. One of: another shot's start
/// image, the shot's own image, or an image picked from the project.
///
/// <see cref="MediaByID"/> is a lookup the page already holds, never
/// something this component queries for.
/// </summary>
public class StartFromFrameDialog : ComponentBase
{
    /// <summary>
    /// The storyboard whose keyframes feed the shot list and whose BinFolder is where the picker
    /// starts.
    /// </summary>
    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    /// <summary>
    /// The shot being worked on: a copy, with the source and the change
    /// already written onto it.
    /// </summary>
    [Parameter, EditorRequired]
    public Keyframe Draft { get; set; } = null!;

    /// <summary>
    /// The media pool already loaded on the page, keyed by id. A lookup, never a
    /// query.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<System.Guid, MediaItem> MediaByID { get; set; }
        = new Dictionary<System.Guid, MediaItem>();

    /// <summary>
    /// Raised by Cancel and by the modal's own close; the dialog never hides itself, so the parent
    /// must stop rendering it.
    /// </summary>
    [Parameter, EditorRequired]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Receives the keyframe that KeyframeMadeFrom.Set accepted; not raised when Set returns a
    /// refusal.
    /// </summary>
    [Parameter, EditorRequired]
    public EventCallback<Keyframe> OnSaved { get; set; }

    /// <summary>
    /// Used only in Picked, to log a failed lookup of the picked file.
    /// </summary>
    [Inject] private IErrorLogger Logger { get; set; } = null!;

    /// <summary>
    /// Recognises an on-disk image. Injected so a photo added on this page
    /// becomes recognisable here without the caller supporting it.
    /// </summary>
    [Inject] private IMediaOverlayReconciler Reconciler { get; set; } = null!;

    /// <summary>
    /// Passed through to TakeLinker.RowFor when a picked file has to be matched to a media row.
    /// </summary>
    [Inject] private IMediaItemQueries MediaItems { get; set; } = null!;

    /// <summary>
    /// The radio group's value; None means no radio is checked yet.
    /// </summary>
    private enum SourceChoice
    {
        None,
        Shot,
        Own,
        Project
    }

    /// <summary>
    /// Which radio is checked. It decides which detail field Body renders and which branch Source
    /// uses.
    /// </summary>
    private SourceChoice _choice = SourceChoice.None;

    /// <summary>
    /// The shot chosen in the select, or null for the "Pick a shot" placeholder or any value that
    /// does not parse as a Guid.
    /// </summary>
    private System.Guid? _shotID;
    /// <summary>
    /// The id of the picked project image. It is kept when the user switches radios, so switching
    /// back to Project shows the same pick.
    /// </summary>
    private System.Guid? _projectImageID;

    /// <summary>
    /// The change text, bound to the textarea. It is seeded from Draft.ChangeFromSource, and
    /// DisabledReason blocks Save while it is blank or whitespace.
    /// </summary>
    private string _change = "";
    /// <summary>
    /// The message KeyframeMadeFrom.Set returned on the last Save, or null. It is cleared whenever
    /// the source choice or the chosen shot changes.
    /// </summary>
    private string _refusal;

    /// <summary>
    /// Why the project picker could not be opened, for <see cref="StartFromFrameDialog.BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder)"/>.
    /// </summary>
    private string _pickNotice;

    /// <summary>
    /// While true, BuildRenderTree renders the MediaPickerDialog next to the modal. Only the
    /// Pick/Change button sets it, and Picked or the picker's cancel clears it.
    /// </summary>
    private bool _isPickerOpen;

    /// <summary>
    /// The row returned by the last successful pick. ProjectImage prefers it over MediaByID when
    /// the ids match.
    /// </summary>
    private MediaItem _pickedRow;
    /// <summary>
    /// The Draft id the fields were last filled for. It lets OnParametersSet skip re-seeding when
    /// the parent re-renders with the same draft.
    /// </summary>
    private System.Guid _filledFor;

    /// <summary>
    /// Public element ids, used as DOM ids and as targets of for and aria-describedby attributes;
    /// ChangeHintID and DisabledID are referenced that way.
    /// </summary>
    public const string SourceGroupID = "vp-frame-source";
    public const string ShotChoiceID = "vp-frame-source-shot";
    public const string OwnChoiceID = "vp-frame-source-own";
    public const string ProjectChoiceID = "vp-frame-source-project";
    public const string ShotSelectID = "vp-frame-shot";
    public const string NoImageID = "vp-frame-shot-no-image";
    public const string PickID = "vp-frame-pick";
    public const string ChangeID = "vp-frame-change";
    public const string ChangeHintID = "vp-frame-change-hint";
    public const string DisabledID = "vp-frame-disabled-reason";
    public const string RefusalID = "vp-frame-refusal";
    public const string SaveID = "vp-frame-save";

    /// <summary>
    /// Each frame gets a fixed literal sequence number so the renderer can match frames between
    /// renders. The numbers run across Body, the field methods, Footer and the fragments, so a new
    /// frame needs a number not used elsewhere.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ModalShell>(0);
        __builder.AddComponentParameter(1, "Title", $"Start shot {Draft.ShotName()} from a frame");
        __builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, OnClose));
        __builder.AddAttribute(3, "ChildContent", new RenderFragment(Body));
        __builder.AddAttribute(89, "Footer", new RenderFragment(Footer));
        __builder.CloseComponent();

        // The picker is a sibling after ModalShell, not part of its body, so it shows alongside
        // the dialog while it is open.
        if (_isPickerOpen)
        {
            __builder.OpenComponent<MediaPickerDialog>(105);
            // Single selection and images only; Picked reads only files[0].
            __builder.AddComponentParameter(106, "AllowMultiple", false);
            __builder.AddComponentParameter(107, "ImagesOnly", true);
            __builder.AddComponentParameter(108, "StartFolder", Storyboard.BinFolder);
            __builder.AddComponentParameter(109, "Title", "Pick the image to start from");
            __builder.AddComponentParameter(110, "ConfirmVerb", "Use");
            __builder.AddComponentParameter(111, "OnPicked",
                EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, Picked));
            __builder.AddComponentParameter(112, "OnCancel",
                EventCallback.Factory.Create(this, () => { _isPickerOpen = false; }));
            __builder.CloseComponent();
        }
    }

    /// <summary>The dialog's body: the source, its details and the change.</summary>
    private void Body(RenderTreeBuilder __builder2)
    {
        __builder2.OpenElement(4, "fieldset");
        __builder2.AddAttribute(5, "id", SourceGroupID);
        __builder2.AddAttribute(6, "class", "vp-fieldset");
        __builder2.AddMarkupContent(7, "<legend>Start from</legend>\n");
        __builder2.AddContent(8, Radio(ShotChoiceID, SourceChoice.Shot, "Another shot's start image"));
        // The Own radio appears only when the shot's own image has a media row that is not
        // missing. Choosing Own therefore always has a file on disk behind it.
        if (OwnImage is not null)
        {
            __builder2.AddContent(9, Radio(OwnChoiceID, SourceChoice.Own, "This shot's own image"));
        }
        __builder2.AddContent(10, Radio(ProjectChoiceID, SourceChoice.Project, "An image in the project"));
        __builder2.CloseElement();

        // None renders no detail field, so only the radios and the change text show until a source
        // is chosen.
        switch (_choice)
        {
            case SourceChoice.Shot:
                ShotField(__builder2);
                break;
            case SourceChoice.Own:
                OwnField(__builder2);
                break;
            case SourceChoice.Project:
                ProjectField(__builder2);
                break;
        }

        __builder2.OpenElement(60, "div");
        __builder2.AddAttribute(61, "class", "vp-field");
        __builder2.OpenElement(62, "label");
        __builder2.AddAttribute(63, "for", ChangeID);
        __builder2.AddContent(64, "What to change");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(65, "\n");
        __builder2.OpenElement(66, "textarea");
        __builder2.AddAttribute(67, "id", ChangeID);
        __builder2.AddAttribute(68, "class", "vp-input vp-textarea");
        __builder2.AddAttribute(69, "rows", "3");
        __builder2.AddAttribute(70, "placeholder", "Such as the paper house becomes a house of coloured blocks");
        __builder2.AddAttribute(71, "aria-describedby", ChangeHintID);
        __builder2.AddAttribute(72, "value", _change);
        __builder2.AddAttribute(73, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeTyped));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(74, "\n");
        __builder2.OpenElement(75, "p");
        __builder2.AddAttribute(76, "id", ChangeHintID);
        __builder2.AddAttribute(77, "class", "vp-hint");
        __builder2.AddContent(78, "Everything else stays: the camera, framing, lighting, room and where people are.");
        __builder2.CloseElement();
        __builder2.CloseElement();

        // Read once here. Save's disabled state in Footer recomputes it from the same fields.
        var reason = DisabledReason;
        if (reason is not null)
        {
            __builder2.OpenElement(79, "p");
            __builder2.AddAttribute(80, "id", DisabledID);
            __builder2.AddAttribute(81, "class", "vp-hint");
            // Tells styling or tests which requirement is unmet: "source" while no source is
            // complete, "change" once it is and the text is blank.
            __builder2.AddAttribute(82, "data-reason", IsSourceChosen ? "change" : "source");
            __builder2.AddContent(83, reason);
            __builder2.CloseElement();
        }

        // Shown only after a Save attempt that KeyframeMadeFrom.Set refused.
        if (_refusal is not null)
        {
            __builder2.OpenElement(84, "p");
            __builder2.AddAttribute(85, "id", RefusalID);
            __builder2.AddAttribute(86, "class", "vp-form-error");
            __builder2.AddAttribute(87, "role", "alert");
            __builder2.AddContent(88, _refusal);
            __builder2.CloseElement();
        }
    }

    /// <summary>The shot picker, with the chosen shot's thumbnail.</summary>
    private void ShotField(RenderTreeBuilder __builder2)
    {
        __builder2.OpenElement(11, "div");
        __builder2.AddAttribute(12, "class", "vp-field");
        __builder2.OpenElement(13, "label");
        __builder2.AddAttribute(14, "for", ShotSelectID);
        __builder2.AddContent(15, "Shot");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(16, "\n");
        __builder2.OpenElement(17, "select");
        __builder2.AddAttribute(18, "id", ShotSelectID);
        __builder2.AddAttribute(19, "class", "vp-input");
        // An empty value selects the disabled "Pick a shot" option while no shot is chosen.
        __builder2.AddAttribute(20, "value", _shotID?.ToString() ?? "");
        __builder2.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShotChanged));
        __builder2.OpenElement(22, "option");
        __builder2.AddAttribute(23, "value");
        __builder2.AddAttribute(24, "disabled");
        __builder2.AddContent(25, "Pick a shot");
        __builder2.CloseElement();
        // Lists only other photograph-made shots (see Shots), including ones without a start image
        // yet; ShotOption marks those.
        foreach (var shot in Shots)
        {
            __builder2.OpenElement(26, "option");
            // The option value is the keyframe id, which ShotChanged parses back into _shotID.
            __builder2.AddAttribute(27, "value", shot._id);
            __builder2.AddContent(28, ShotOption(shot));
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.AddMarkupContent(29, "\n");
        // ChosenShot may be null, or its image absent from the lookup or missing; Thumb then
        // renders an empty placeholder slot.
        __builder2.AddContent(30, Thumb(OnDisk(ChosenShot?.ImageMediaItemID), "vp-frame-shot-thumb"));

        var chosen = ChosenShot;
        // A chosen shot without an image on disk still makes Source non-null, so Save stays
        // enabled and this hint only warns the user.
        if (chosen is not null && OnDisk(chosen.ImageMediaItemID) is null)
        {
            __builder2.OpenElement(31, "p");
            __builder2.AddAttribute(32, "id", NoImageID);
            __builder2.AddAttribute(33, "class", "vp-hint");
            __builder2.OpenComponent<MetMark>(34);
            __builder2.AddComponentParameter(35, "IsMet", false);
            __builder2.AddComponentParameter(36, "Text",
                $"Shot {chosen.ShotName()} has no start image yet. Save this now and make {chosen.ShotName()} first.");
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    }

    /// <summary>The shot's own image and its file name.</summary>
    private void OwnField(RenderTreeBuilder __builder2)
    {
        // OnParametersSet can pick Own only when OwnImage exists. Still, if the lookup no longer
        // holds the image, this renders nothing rather than an empty field.
        var own = OwnImage;
        if (own is null)
        {
            return;
        }

        __builder2.OpenElement(37, "div");
        __builder2.AddAttribute(38, "class", "vp-field vp-frame-image");
        __builder2.AddContent(39, Thumb(own, "vp-frame-own-thumb"));
        __builder2.AddMarkupContent(40, "\n");
        __builder2.OpenElement(41, "span");
        __builder2.AddAttribute(42, "class", "vp-frame-file");
        __builder2.AddContent(43, MediaPaths.FileNameOf(own.RelativePath));
        __builder2.CloseElement();
        __builder2.CloseElement();
    }

    /// <summary>The picked project image, with the button that opens the picker.</summary>
    private void ProjectField(RenderTreeBuilder __builder2)
    {
        // It can be a row marked missing, because ProjectImage does not filter on IsMissing as
        // OnDisk does.
        var project = ProjectImage;

        __builder2.OpenElement(44, "div");
        __builder2.AddAttribute(45, "class", "vp-field vp-frame-image");
        // A missing file gets the empty placeholder but still shows its file name below, so the
        // user can see which pick no longer exists.
        __builder2.AddContent(46, Thumb(project is not null && !project.IsMissing ? project : null, "vp-frame-project-thumb"));
        if (project is not null)
        {
            __builder2.OpenElement(47, "span");
            __builder2.AddAttribute(48, "class", "vp-frame-file");
            __builder2.AddContent(49, MediaPaths.FileNameOf(project.RelativePath));
            __builder2.CloseElement();
        }
        __builder2.OpenElement(50, "button");
        __builder2.AddAttribute(51, "type", "button");
        __builder2.AddAttribute(52, "id", PickID);
        __builder2.AddAttribute(53, "class", "vp-btn vp-btn-tiny");
        __builder2.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isPickerOpen = true; }));
        // The label reflects whether an id is held, even when its row cannot be found.
        __builder2.AddContent(55, _projectImageID is null ? "Pick…" : "Change…");
        __builder2.CloseElement();
        if (_pickNotice is not null)
        {
            __builder2.OpenElement(56, "p");
            __builder2.AddAttribute(57, "class", "vp-form-error");
            __builder2.AddAttribute(58, "role", "alert");
            __builder2.AddContent(59, _pickNotice);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    }

    /// <summary>Cancel and Save.</summary>
    private void Footer(RenderTreeBuilder __builder2)
    {
        __builder2.OpenElement(90, "button");
        __builder2.AddAttribute(91, "type", "button");
        __builder2.AddAttribute(92, "id", "vp-frame-cancel");
        __builder2.AddAttribute(93, "class", "vp-btn");
        __builder2.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        __builder2.AddContent(95, "Cancel");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(96, "\n");
        __builder2.OpenElement(97, "button");
        __builder2.AddAttribute(98, "type", "button");
        __builder2.AddAttribute(99, "id", SaveID);
        __builder2.AddAttribute(100, "class", "vp-btn vp-btn-primary");
        // Save is disabled whenever DisabledReason is non-null. A null aria-describedby drops the
        // attribute, so the button points at the reason paragraph only while that paragraph is
        // rendered.
        __builder2.AddAttribute(101, "disabled", DisabledReason is not null);
        __builder2.AddAttribute(102, "aria-describedby", DisabledReason is null ? null : DisabledID);
        __builder2.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        __builder2.AddContent(104, "Use this");
        __builder2.CloseElement();
    }

    /// <summary>Fills the fields from <see cref="Draft"/>, once per draft.</summary>
    protected override void OnParametersSet()
    {
        // A parent re-render with the same draft keeps the user's edits. Only a draft with a
        // different id resets every field.
        if (_filledFor == Draft._id)
        {
            return;
        }

        _filledFor = Draft._id;
        _change = Draft.ChangeFromSource;
        _choice = SourceChoice.None;
        _shotID = null;
        _projectImageID = null;
        _pickedRow = null;
        _refusal = null;
        _pickNotice = null;

        // Seeding order: a source keyframe wins over a source file.
        if (Draft.MadeFromKeyframeID is { } shot)
        {
            _choice = SourceChoice.Shot;
            _shotID = shot;
        }
        else if (Draft.MadeFromMediaItemID is { } file)
        {
            // Example: the draft's image and its source file are the same id, and that image is on
            // disk, so Own is chosen. If the ids differ, or the image is not on disk, Project is
            // chosen and _projectImageID is set to the file.
            var isOwn = Draft.ImageMediaItemID == file && OwnImage is not null;
            _choice = isOwn ? SourceChoice.Own : SourceChoice.Project;
            _projectImageID = _choice == SourceChoice.Project ? file : null;
        }
    }

    /// <summary>
    /// The pool's own row for a shot's start image, or null when it has none,
    /// or when the file is not there.
    /// </summary>
    private MediaItem OnDisk(System.Guid? mediaItemID)
    {
        // All three must hold: an id was given, the lookup has it, and the row is not marked
        // missing. Otherwise the result is null.
        return mediaItemID is { } id
            && MediaByID.TryGetValue(id, out var row)
            && !row.IsMissing
                ? row
                : null;
    }

    /// <summary>The edited shot's own image on disk, or null.</summary>
    private MediaItem OwnImage => OnDisk(Draft.ImageMediaItemID);

    /// <summary>The picked file's row, or null.</summary>
    private MediaItem ProjectImage =>
        _projectImageID is { } id
            ? _pickedRow?._id == id
                ? _pickedRow
                : MediaByID.GetValueOrDefault(id)
            : null;

    /// <summary>The other shots that can be a source: made from a photograph.</summary>
    private IEnumerable<Keyframe> Shots =>
        Storyboard.Keyframes.Where(shot => shot._id != Draft._id
            && KeyframeMakings.Of(shot) == KeyframeMaking.FromPhotograph);

    /// <summary>The chosen shot, for its thumbnail.</summary>
    private Keyframe? ChosenShot => _shotID is not { } id
        ? null
        : Storyboard.Keyframes.FirstOrDefault(shot => shot._id == id);

    /// <summary>
    /// Builds the option label. Example: a shot with title " Kitchen " and no image on disk gives
    /// its ShotName followed by " · Kitchen · no start image yet"; a blank title adds nothing.
    /// </summary>
    private string ShotOption(Keyframe shot)
    {
        var title = string.IsNullOrWhiteSpace(shot.Title) ? "" : " · " + shot.Title.Trim();
        var image = OnDisk(shot.ImageMediaItemID) is null
            ? " · no start image yet"
            : "";

        return $"{shot.ShotName()}{title}{image}";
    }

    /// <summary>The source that is filled in, or null when none is chosen.</summary>
    private MadeFromSource? Source => _choice switch
    {
        SourceChoice.Shot when _shotID is { } shot => new MadeFromSource(shot, null),
        SourceChoice.Own when Draft.ImageMediaItemID is { } file => new MadeFromSource(null, file),
        SourceChoice.Project when _projectImageID is { } file => new MadeFromSource(null, file),
        _ => null
    };

    /// <summary>
    /// Drives both DisabledReason and the data-reason attribute in Body.
    /// </summary>
    private bool IsSourceChosen => Source is not null;

    /// <summary>
    /// Why Save is off, or null when it is on. Save is the button that
    /// applies the frame, so it says what is missing instead of refusing
    /// in words afterwards: a refusal is for what the button cannot tell
    /// (the image is already in use, <see cref="_refusal"/>).
    /// </summary>
    private string DisabledReason =>
        !IsSourceChosen
            ? "Pick what to start from first."
            : string.IsNullOrWhiteSpace(_change)
                ? "Write what to change first."
                : null;

    /// <summary>
    /// The radio shows as checked from _choice on each render. All radios share SourceGroupID as
    /// their name, so the browser keeps only one selected.
    /// </summary>
    private RenderFragment Radio(string id, SourceChoice choice, string text) => __builder2 =>
    {
        __builder2.OpenElement(113, "div");
        __builder2.AddAttribute(114, "class", "vp-shot-check");
        __builder2.OpenElement(115, "input");
        __builder2.AddAttribute(116, "id", id);
        __builder2.AddAttribute(117, "type", "radio");
        __builder2.AddAttribute(118, "name", SourceGroupID);
        __builder2.AddAttribute(119, "checked", _choice == choice);
        // The lambda captures this radio's own choice, so one handler type serves every radio.
        __builder2.AddAttribute(120, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ChoiceChanged(choice)));
        __builder2.CloseElement();
        __builder2.OpenElement(121, "label");
        __builder2.AddAttribute(122, "for", id);
        __builder2.AddContent(123, text);
        __builder2.CloseElement();
        __builder2.CloseElement();
    };

    /// <summary>
    /// Static: it depends only on its arguments. Callers pass null for any case with no usable
    /// image.
    /// </summary>
    private static RenderFragment Thumb(MediaItem image, string id)
    {
        if (image is null)
        {
            // The empty slot keeps its id and the reserved space, and aria-hidden keeps it out of
            // assistive technology.
            return __builder2 =>
            {
                __builder2.OpenElement(124, "div");
                __builder2.AddAttribute(125, "id", id);
                __builder2.AddAttribute(126, "class", "vp-shot-reference-slot vp-frame-thumb");
                __builder2.AddAttribute(127, "aria-hidden", "true");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(128, "\n");
            };
        }

        return __builder2 =>
        {
            __builder2.OpenElement(129, "div");
            __builder2.AddAttribute(130, "id", id);
            __builder2.AddAttribute(131, "class", "vp-frame-thumb");
            __builder2.OpenComponent<MediaThumb>(132);
            __builder2.AddComponentParameter(133, "RelativePath", image.RelativePath);
            __builder2.AddComponentParameter(134, "Kind", image.Kind);
            // Thumbnails are always laid out at 16:9, whatever the image's own shape.
            __builder2.AddComponentParameter(135, "AspectRatio", "16 / 9");
            __builder2.CloseComponent();
            __builder2.CloseElement();
        };
    }

    private void ChoiceChanged(SourceChoice choice)
    {
        _choice = choice;
        // Changing the source clears a previous refusal because it applied to the old source. The
        // other fields are kept, so switching radios back restores earlier picks.
        _refusal = null;
    }

    private void ShotChanged(ChangeEventArgs e)
    {
        // Selecting the empty placeholder or any unparseable value sets _shotID to null, which
        // turns Source off for the Shot choice.
        _shotID = System.Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;
        _refusal = null;
    }

    /// <summary>
    /// Runs on every keystroke through oninput, so DisabledReason and the Save button follow the
    /// text as it is typed.
    /// </summary>
    private void ChangeTyped(ChangeEventArgs e) => _change = e.Value?.ToString() ?? "";

    /// <summary>
    /// The picker's answer: looks up the chosen file in the pool and makes
    /// it this shot's source.
    /// </summary>
    private async Task Picked(IReadOnlyList<FileEntry> files)
    {
        // Closing and clearing come first, so every path out of this method leaves the picker shut
        // and shows at most the notice set below.
        _isPickerOpen = false;
        _pickNotice = null;

        // An empty confirmation leaves the earlier pick in place.
        if (files.Count == 0)
        {
            return;
        }

        try
        {
            // TakeLinker.RowFor resolves the picked path to a media row, or returns null when
            // there is none. _choice is not touched because the picker is reachable only from the
            // Project field.
            var row = await TakeLinker.RowFor(MediaItems, Reconciler, Storyboard, files[0].RelativePath);
            if (row is null)
            {
                _pickNotice = "That file is not in the media list yet. Refresh the media pool and pick it again.";
                return;
            }

            // The id and the row are set together so that ProjectImage's id match succeeds and
            // uses this row.
            _projectImageID = row._id;
            _pickedRow = row;
        }
        catch (System.Exception error)
        {
            // The log message holds the path and the shot so it can be found later; the user sees
            // only the short notice.
            Logger.AddToErrorLog(
                error,
                $"Could not read the picked image {files[0].RelativePath} for shot {Draft.ShotName()} ({Draft._id}).");
            _pickNotice = "That image could not be read. Try again.";
        }
    }

    private async Task Save()
    {
        // Repeats the button's guard, because a click can arrive from a render taken before the
        // state changed. Source is also read once here, so Set gets the same value that was
        // checked.
        if (Source is not { } source || DisabledReason is not null)
        {
            return;
        }

        // Set works on the result of Draft.Copy(), and that same object is what OnSaved receives.
        // A non-null return is stored as the refusal, which Body then shows as an alert.
        var kept = Draft.Copy();
        _refusal = KeyframeMadeFrom.Set(Storyboard, kept, source, _change);

        if (_refusal is null)
        {
            await OnSaved.InvokeAsync(kept);
        }
    }
}
