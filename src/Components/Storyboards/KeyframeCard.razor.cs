using TELTATRO.Blicks.Contracts;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Props;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>The shared keyframe card: grip handle, label, scene tag, start time, start and end image, the title,
/// length and scene fields, the readiness line and the folding row of actions.
/// </summary>
/// <remarks>
/// It owns its own edit form so that typing a title stays local. A debounced save, or blur, pushes the draft out
/// through <see cref="OnChanged"/>.
/// </remarks>
public class KeyframeCard : ComponentBase, System.IAsyncDisposable
{
    /// <summary>
    /// The workspace, for its media and for opening the shot. May be null; the card then falls back to <see cref="Image"/>.
    /// </summary>
    [CascadingParameter]
    public StoryboardWorkspaceHandle Handle { get; set; }

    /// <summary>
    /// Runs the focus-leave watch and moves focus after a pick.
    /// </summary>
    [Inject] private VideoProducerScript Script { get; set; }

    /// <summary>The shared logger, so a failed deferred save is reported.</summary>
    [Inject] private TELTATRO.Common.Logging.IErrorLogger Logger { get; set; }

    /// <summary>
    /// Has no default; every member reading it assumes the host always supplies it.
    /// </summary>
    [Parameter] [EditorRequired] public Keyframe Keyframe { get; set; }
    /// <summary>The keyframe's storyboard, for <see cref="KeyframeRequirements.Of"/>.</summary>
    [Parameter] [EditorRequired] public Storyboard Storyboard { get; set; } = null!;
    /// <summary>Zero-based position; <c>Index + 1</c> is the keyframe's shot number.</summary>
    [Parameter] public int Index { get; set; }
    /// <summary>How many keyframes are shown, so the last one cannot move right.</summary>
    [Parameter] public int Count { get; set; }
    /// <summary>
    /// Shown through RunningTime.Format, in both the visible time and its tooltip.
    /// </summary>
    [Parameter] public double StartSeconds { get; set; }

    /// <summary>The shot's chosen start image, resolved by the host.</summary>
    [Parameter] public MediaItem Image { get; set; }

    /// <summary>The next keyframe's image, shown as this shot's end image.</summary>
    [Parameter] public MediaItem EndImage { get; set; }
    /// <summary>True while the host is applying an edit, so the card cannot stack a second one on top.</summary>
    [Parameter] public bool IsBusy { get; set; }
    /// <summary>The shared scene list, for the scene picker.</summary>
    [Parameter] public IReadOnlyList<int> Scenes { get; set; } = System.Array.Empty<int>();

    /// <summary>Every media item by ID, from the workspace; null without one.</summary>
    private IReadOnlyDictionary<System.Guid, MediaItem> MediaByID => Handle?.MediaByID;

    /// <summary>
    /// MadeFromLine.Of is always given a map, and this empty one stands in when there is no
    /// workspace.
    /// </summary>
    private static readonly IReadOnlyDictionary<System.Guid, MediaItem> NoMedia = new Dictionary<System.Guid, MediaItem>();

    /// <summary>Asks the workspace to open the shot on its Images section, from the card's made-from line.</summary>
    private async Task OpenOnStartImage()
    {
        // Any pending edit is saved before the workspace switches away from the card.
        await FlushEdits();
        if (Handle != null)
        {
            // This does nothing without a workspace.
            await Handle.ShowShot(Keyframe._id, ShotSection.Images, Handle.ReturnToShowingTab);
        }
    }

    /// <summary>
    /// The media item shown as this shot's picture; without the workspace's media, the shot's own start image.
    /// </summary>
    private System.Guid? PictureID
    {
        get
        {
            IReadOnlyDictionary<System.Guid, MediaItem> media = MediaByID;
            // Without the workspace's media, the card shows the shot's own start image ID.
            // Otherwise KeyframeCardPicture.ShownOn chooses it.
            return media == null ? Keyframe.ImageMediaItemID : KeyframeCardPicture.ShownOn(Keyframe, media);
        }
    }

    /// <summary>The media item for <see cref="PictureID"/>; without the workspace's media, <see cref="Image"/>.</summary>
    private MediaItem Picture
    {
        get
        {
            System.Guid? id = PictureID;
            if (id == null)
            {
                return null;
            }

            IReadOnlyDictionary<System.Guid, MediaItem> media = MediaByID;
            // A null ID means no picture. Without workspace media, the host-resolved Image
            // parameter stands in for the lookup. With media, an ID absent from the map gives
            // null.
            return media == null ? Image : media.GetValueOrDefault(id.Value);
        }
    }

    /// <summary>
    /// True when what is shown is a clip's frame rather than the shot's saved start still.
    /// </summary>
    private bool IsClipFrame => PictureID is { } id && id != Keyframe.ImageMediaItemID
        && (MediaByID == null || KeyframeCardPicture.SuppliedStillOnDisk(Keyframe, MediaByID) == null);

    /// <summary>True when the frame shown comes from a draft take.</summary>
    private bool IsDraftClip =>
        IsClipFrame && KeyframeCardPicture.ClipOnDisk(Keyframe, MediaByID)?.Take is { IsDraft: true };

    /// <summary>The image area's picture state: a draft clip's frame, a clip's frame, or the start image.</summary>
    private string PictureState => IsDraftClip ? "draft" : IsClipFrame ? "clip" : "start";

    /// <summary>The start badge's face, naming a clip's frame the way the picture state does.</summary>
    private string PictureCaption => IsDraftClip ? "Draft clip" : IsClipFrame ? "Clip" : "Start";

    /// <summary>The saved still's file name as a tooltip, or a note when there is none.</summary>
    private string StartImageTitle => Image is { IsMissing: false } still
        ? Display.MediaPaths.FileNameOf(still.RelativePath)
        : "No start image yet";

    /// <summary>True when the shot shows a picture, so focus after a pick goes to <em>Change…</em> rather than the picker.</summary>
    private bool ShowsPicture => Picture is { IsMissing: false };

    /// <summary>This keyframe's readiness, recomputed whenever the draft changes.</summary>
    private KeyframeReadiness Readiness { get; set; }

    /// <summary>
    /// Readiness is computed from the draft, so it follows typed values before they are saved.
    /// Without a workspace, the media list passed is null.
    /// </summary>
    private void RefreshReadiness() =>
        Readiness = KeyframeRequirements.Of(Storyboard, Draft(), MediaByID?.Values);

    /// <summary>The readiness button's tooltip.</summary>
    private string ReadyText => Readiness.IsReady
        ? $"Ready · {Readiness.MetCount} of {Readiness.Requirements.Count}"
        : $"{Readiness.MetCount} of {Readiness.Requirements.Count} ready · {Readiness.FirstMissing.ToMeet}";

    /// <summary>
    /// The sequence numbers are fixed constants that Blazor's diff uses to match frames. Each must
    /// stay unique and must never be computed or reused across branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "id", Prefix + "card");
        builder.AddAttribute(2, "class", "vp-keyframe-card");
        builder.AddAttribute(3, "aria-label", CardName);
        builder.AddAttribute(4, "data-drag-item", DragIDs.Keyframe(Keyframe._id));
        builder.AddAttribute(5, "data-drag-zone", DragZones.Keyframe(Keyframe._id));
        builder.AddAttribute(6, "data-axis", "none");
        builder.AddAttribute(7, "data-drag-accepts", "media");
        builder.AddAttribute(8, "data-drag-refusal", "Keyframes take images");
        builder.AddAttribute(9, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocused));
        // This element reference is what the focus-leave watch is attached to in
        // OnAfterRenderAsync.
        builder.AddElementReferenceCapture(10, value => _card = value);

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "vp-keyframe-grip");
        builder.AddAttribute(13, "data-drag-handle");
        builder.AddAttribute(14, "title", "Drag to reorder");
        builder.AddMarkupContent(15, "<span class=\"vp-keyframe-grip-glyph\" aria-hidden=\"true\">&#8942;&#8942;</span>\n        ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "vp-keyframe-number");
        builder.AddContent(18, Number);
        builder.CloseElement();
        // The label is shown only when it has visible text, and always trimmed.
        if (!string.IsNullOrWhiteSpace(Keyframe.Label))
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "id", Prefix + "label");
            builder.AddAttribute(21, "class", "vp-keyframe-label");
            builder.AddAttribute(22, "title", Keyframe.Label.Trim());
            builder.AddContent(23, Keyframe.Label.Trim());
            builder.CloseElement();
        }
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "vp-keyframe-scene-tag");
        builder.AddContent(26, "Scene ");
        builder.AddContent(27, Keyframe.SceneNumber);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "id", Prefix + "start-time");
        builder.AddAttribute(31, "class", "vp-keyframe-start-time");
        builder.AddAttribute(32, "title", StartTitle);
        builder.AddMarkupContent(33, "<span class=\"vp-visually-hidden\">Starts at </span>");
        builder.AddContent(34, RunningTime.Format(StartSeconds));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n    ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "vp-keyframe-image");
        builder.AddAttribute(38, "data-card-picture", PictureState);
        MediaItem picture = Picture;
        // A null or missing picture shows the picker. Otherwise the image opens the shot and
        // Change buttons follow.
        if (picture == null || picture.IsMissing)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "id", Prefix + "pick");
            builder.AddAttribute(42, "class", "vp-btn vp-btn-tiny vp-keyframe-pick");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
            builder.AddContent(44, "Pick from media pool…");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "id", Prefix + "open");
            builder.AddAttribute(48, "class", "vp-keyframe-image-open");
            builder.AddAttribute(49, "aria-label", $"Open shot {Number}");
            builder.AddAttribute(50, "title", "Open the shot");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
            builder.OpenComponent<MediaThumb>(52);
            builder.AddComponentParameter(53, "RelativePath", picture.RelativePath);
            builder.AddComponentParameter(54, "Kind", picture.Kind);
            builder.AddComponentParameter(55, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.AddMarkupContent(56, "\n                ");
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "vp-keyframe-start");
            builder.AddAttribute(59, "aria-hidden", "true");
            builder.AddContent(60, PictureCaption);
            builder.CloseElement();
            builder.CloseElement();
            // For a clip's frame, the button changes the saved start still, and no Clear is
            // offered.
            if (IsClipFrame)
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                builder.AddAttribute(63, "id", Prefix + "change");
                builder.AddAttribute(64, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-keyframe-image-change");
                builder.AddAttribute(65, "aria-label", $"Change the start image of keyframe {Number}");
                builder.AddAttribute(66, "title", StartImageTitle);
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
                builder.AddContent(68, "Start image…");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "id", Prefix + "change");
                builder.AddAttribute(72, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-keyframe-image-change");
                builder.AddAttribute(73, "aria-label", $"Change the image of keyframe {Number}");
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
                builder.AddContent(75, "Change…");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                ");
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "type", "button");
                builder.AddAttribute(79, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-keyframe-image-clear");
                builder.AddAttribute(80, "aria-label", $"Clear the image of keyframe {Number}");
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClearImage));
                builder.AddContent(82, "Clear");
                builder.CloseElement();
            }
        }
        MediaItem endImage = EndImage;
        // The end image appears only when the next keyframe has one that is not missing.
        if (endImage != null && !endImage.IsMissing)
        {
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "vp-keyframe-end");
            builder.AddAttribute(85, "role", "img");
            builder.AddAttribute(86, "title", EndImageName);
            builder.AddAttribute(87, "aria-label", EndImageName);
            builder.OpenComponent<MediaThumb>(88);
            builder.AddComponentParameter(89, "RelativePath", endImage.RelativePath);
            builder.AddComponentParameter(90, "Kind", endImage.Kind);
            builder.AddComponentParameter(91, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        MadeFromLine madeFrom = MadeFromLine.Of(Storyboard, Keyframe, MediaByID ?? NoMedia);
        if (madeFrom != null)
        {
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "type", "button");
            builder.AddAttribute(94, "id", Prefix + "made-from");
            builder.AddAttribute(95, "class", "vp-link-button vp-keyframe-made-from");
            builder.AddAttribute(96, "data-state", madeFrom.Marker);
            builder.AddAttribute(97, "title", madeFrom.CardText);
            builder.AddAttribute(98, "aria-label", "Open shot " + Keyframe.ShotName() + " on its start image");
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnStartImage));
            if (madeFrom.HasMark)
            {
                builder.OpenComponent<MetMark>(100);
                builder.AddComponentParameter(101, "IsMet", false);
                builder.AddComponentParameter(102, "Text", madeFrom.CardText);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(103, madeFrom.CardText);
            }
            builder.CloseElement();
        }

        builder.OpenComponent<PropChips>(104);
        builder.AddComponentParameter(105, "Storyboard", Storyboard);
        builder.AddComponentParameter(106, "Keyframe", Keyframe);
        builder.AddComponentParameter(107, "Limit", (int?)3);
        builder.CloseComponent();
        builder.AddMarkupContent(108, "\n    ");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "vp-field");
        builder.OpenElement(111, "label");
        builder.AddAttribute(112, "for", Prefix + "title");
        builder.AddContent(113, "Title");
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n        ");
        builder.OpenElement(115, "textarea");
        builder.AddAttribute(116, "id", Prefix + "title");
        builder.AddAttribute(117, "class", "vp-input vp-textarea vp-keyframe-title");
        builder.AddAttribute(118, "rows", "2");
        builder.AddAttribute(119, "autocomplete", "off");
        builder.AddAttribute(120, "placeholder", "Such as Dez waves");
        // The textarea shows the local _title, not Keyframe.Title, so a parent render does not
        // overwrite typing in progress.
        builder.AddAttribute(121, "value", _title);
        builder.AddAttribute(122, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, TitleTyped));
        // Leaving the title saves any pending edit now instead of waiting for the debounce.
        builder.AddAttribute(123, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, FlushEdits));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n    ");

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "vp-keyframe-row");
        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "vp-field");
        builder.OpenElement(129, "label");
        builder.AddAttribute(130, "for", Prefix + "duration");
        builder.AddContent(131, "Seconds");
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n            ");
        builder.OpenElement(133, "input");
        builder.AddAttribute(134, "id", Prefix + "duration");
        builder.AddAttribute(135, "class", "vp-input");
        builder.AddAttribute(136, "type", "number");
        // The step and min match TypedDuration, which rejects values under 0.5 and rounds onto the
        // half second.
        builder.AddAttribute(137, "step", "0.5");
        builder.AddAttribute(138, "min", "0.5");
        builder.AddAttribute(139, "inputmode", "decimal");
        // The length is kept as text so partial entries such as "" or "2." survive between
        // keystrokes.
        builder.AddAttribute(140, "value", _durationText);
        builder.AddAttribute(141, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, DurationTyped));
        builder.AddAttribute(142, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, DurationBlurred));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n        ");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "vp-field");
        builder.OpenElement(146, "label");
        builder.AddAttribute(147, "for", Prefix + "scene");
        builder.AddContent(148, "Scene");
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n            ");
        builder.OpenElement(150, "select");
        builder.AddAttribute(151, "id", Prefix + "scene");
        builder.AddAttribute(152, "class", "vp-input");
        builder.AddAttribute(153, "value", Keyframe.SceneNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.AddAttribute(154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SceneChanged));
        foreach (int scene in Scenes)
        {
            builder.OpenElement(155, "option");
            builder.AddAttribute(156, "value", scene.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.AddContent(157, "Scene ");
            builder.AddContent(158, scene);
            builder.CloseElement();
        }
        // The "new" value is matched literally in SceneChanged.
        builder.OpenElement(159, "option");
        builder.AddAttribute(160, "value", "new");
        builder.AddContent(161, "New scene");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n    ");

        builder.OpenElement(163, "button");
        builder.AddAttribute(164, "type", "button");
        builder.AddAttribute(165, "id", Prefix + "needs");
        builder.AddAttribute(166, "class", "vp-link-button vp-needs-preview vp-keyframe-ready" + (Readiness.IsReady ? " is-ready" : ""));
        builder.AddAttribute(167, "title", ReadyText);
        builder.AddAttribute(168, "aria-label", $"Open shot {Number} on what it needs");
        builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnMissing));
        if (Readiness.IsReady)
        {
            builder.AddMarkupContent(170, "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3.5 8.5l3 3 6-7\"></path></svg>Ready · ");
            builder.OpenElement(171, "span");
            builder.AddAttribute(172, "class", "vp-needs-count");
            builder.AddContent(173, Readiness.MetCount);
            builder.AddContent(174, " of ");
            builder.AddContent(175, Readiness.Requirements.Count);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(176, "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M4 8h8\"></path></svg>");
            builder.OpenElement(177, "span");
            builder.AddAttribute(178, "class", "vp-needs-count");
            builder.AddContent(179, Readiness.MetCount);
            builder.AddContent(180, " of ");
            builder.AddContent(181, Readiness.Requirements.Count);
            builder.CloseElement();
            builder.AddMarkupContent(182, " ready · ");
            // FirstMissing is read only when the keyframe is not ready, as in ReadyText.
            builder.AddContent(183, Readiness.FirstMissing.ToMeet);
        }
        builder.CloseElement();
        builder.AddMarkupContent(184, "\n    ");

        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "vp-keyframe-status-row");
        builder.OpenElement(187, "span");
        // The CSS class is built from the status enum's name in lower case, so renaming a member
        // changes its class.
        builder.AddAttribute(188, "class", "vp-status-pill vp-kf-status-" + Keyframe.Status.ToString().ToLowerInvariant());
        builder.AddContent(189, KeyframeStatusNames.For(Keyframe.Status));
        builder.CloseElement();
        builder.AddMarkupContent(190, "\n        ");
        builder.OpenElement(191, "button");
        builder.AddAttribute(192, "type", "button");
        builder.AddAttribute(193, "id", Prefix + "more");
        builder.AddAttribute(194, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-keyframe-more");
        builder.AddAttribute(195, "aria-expanded", _isMoreOpen ? "true" : "false");
        builder.AddAttribute(196, "aria-controls", Prefix + "actions");
        builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMore));
        builder.AddContent(198, _isMoreOpen ? "Less" : "More");
        builder.AddMarkupContent(199, "\n            ");
        builder.OpenElement(200, "svg");
        builder.AddAttribute(201, "class", "vp-shot-chevron" + (_isMoreOpen ? " is-open" : ""));
        builder.AddAttribute(202, "aria-hidden", "true");
        builder.AddAttribute(203, "focusable", "false");
        builder.AddAttribute(204, "width", "1em");
        builder.AddAttribute(205, "height", "1em");
        builder.AddAttribute(206, "viewBox", "0 0 12 12");
        builder.AddAttribute(207, "fill", "none");
        builder.AddAttribute(208, "stroke", "currentColor");
        builder.AddAttribute(209, "stroke-width", "1.5");
        builder.AddAttribute(210, "stroke-linecap", "round");
        builder.AddAttribute(211, "stroke-linejoin", "round");
        builder.AddMarkupContent(212, "<path d=\"M2 4.5l4 4 4-4\"></path>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_isMoreOpen)
        {
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "id", Prefix + "actions");
            builder.AddAttribute(215, "class", "vp-keyframe-actions");
            builder.AddAttribute(216, "role", "group");
            builder.AddAttribute(217, "aria-label", $"Keyframe {Number} actions");
            builder.OpenElement(218, "button");
            builder.AddAttribute(219, "type", "button");
            builder.AddAttribute(220, "id", Prefix + "left");
            builder.AddAttribute(221, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(222, "aria-label", $"Move keyframe {Number} left");
            // Moving left is disabled on the first card and while the host is busy.
            builder.AddAttribute(223, "disabled", Index == 0 || IsBusy);
            // The target position is taken from Index as it was at render.
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMove.InvokeAsync(Index - 1)));
            builder.AddContent(225, "◀ Move");
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n            ");
            builder.OpenElement(227, "button");
            builder.AddAttribute(228, "type", "button");
            builder.AddAttribute(229, "id", Prefix + "right");
            builder.AddAttribute(230, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(231, "aria-label", $"Move keyframe {Number} right");
            // Moving right is disabled on the last card. A Count of zero or less also disables it.
            builder.AddAttribute(232, "disabled", Index >= Count - 1 || IsBusy);
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMove.InvokeAsync(Index + 1)));
            builder.AddContent(234, "Move ▶");
            builder.CloseElement();
            builder.AddMarkupContent(235, "\n            ");
            builder.OpenElement(236, "button");
            builder.AddAttribute(237, "type", "button");
            builder.AddAttribute(238, "id", Prefix + "remove");
            builder.AddAttribute(239, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
            builder.AddAttribute(240, "disabled", IsBusy);
            builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskRemove));
            builder.AddContent(242, "Remove");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "vp-keyframe-open-row");
        builder.OpenElement(245, "button");
        builder.AddAttribute(246, "type", "button");
        builder.AddAttribute(247, "id", Prefix + "open-shot");
        builder.AddAttribute(248, "class", "vp-btn vp-btn-primary vp-keyframe-open-shot");
        builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddMarkupContent(250, "\n            Open shot\n            ");
        builder.AddMarkupContent(251, "<svg class=\"vp-shot-chevron\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 12 12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4.5 2l4 4-4 4\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(252, "\n    ");

        builder.OpenElement(253, "span");
        builder.AddAttribute(254, "class", "vp-visually-hidden");
        builder.AddAttribute(255, "role", "status");
        builder.AddAttribute(256, "aria-live", "polite");
        builder.AddContent(257, _announcement);
        builder.CloseElement();
        builder.CloseElement();

        // The dialog is rendered after the article closes, so its confirm and cancel buttons sit
        // outside the card's focus-leave watch. OnFocusLeft keeps the actions row open while the
        // dialog shows, so the Remove button that ReturnFocusID names still exists.
        if (_isRemoveOpen)
        {
            builder.OpenComponent<ConfirmDialog>(258);
            builder.AddComponentParameter(259, "Title", $"Remove keyframe {Number}?");
            builder.AddComponentParameter(260, "ConfirmLabel", "Remove keyframe");
            builder.AddComponentParameter(261, "IsDestructive", true);
            // Focus returns to the Remove button when the dialog closes.
            builder.AddComponentParameter(262, "ReturnFocusID", Prefix + "remove");
            builder.AddComponentParameter(263, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
            builder.AddComponentParameter(264, "OnCancel", EventCallback.Factory.Create(this, CancelRemove));
            builder.AddAttribute(265, "Message", (RenderFragment)(message =>
            {
                message.AddContent(266, "The prompt and notes of keyframe ");
                message.AddContent(267, Number);
                message.AddContent(268, " are removed; the image file stays in the folder. Later keyframes renumber.");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Order matters here. The pick check reads the new ImageMediaItemID first. The form is then
    /// reloaded or reconciled. Readiness is recomputed last, so it reflects whatever form values
    /// survive.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Once the shot's image has moved away from what it was when the pick was asked, the pick has landed
        // and the card can move focus to its image control.
        if (_isAwaitingPick && Keyframe.ImageMediaItemID != _imageAtPick)
        {
            _isAwaitingPick = false;
            _isFocusPending = true;
        }

        // A different keyframe ID means the card now shows another keyframe. The whole form is
        // reloaded from it, and any save still pending for the previous one is dropped by
        // Typing.Discard.
        if (Keyframe._id != _boundID)
        {
            _boundID = Keyframe._id;
            CopyFromSaved();
        }
        else
        {
            // Typing owns the form between two parent renders, so they do not snap the pending character back;
            // the moment the saved copy catches up with it, the form is taken from the parent again.
            Typing.Reconcile(MatchesSaved(), CopyFromSaved);
        }

        RefreshReadiness();
    }

    /// <summary>Loads every saved field into the form and retires any pending save, which now has nothing left to say.</summary>
    private void CopyFromSaved()
    {
        _title = Keyframe.Title;
        // "0.##" drops trailing zeros, so 3 shows as "3" and 2.5 as "2.5". It uses the invariant
        // culture so ParseSeconds reads the same text back.
        _durationText = Keyframe.DurationSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        Typing.Discard();
    }

    /// <summary>True when every typed field already agrees with the saved keyframe, so there is nothing left to save.</summary>
    private bool MatchesSaved() =>
        _title == Keyframe.Title && TypedDuration() is { } duration
        && System.Math.Abs(duration - Keyframe.DurationSeconds) < 1e-9;

    /// <summary>
    /// NumberStyles.Float with the invariant culture accepts a decimal point, sign, exponent and
    /// surrounding white space, but no group separators. "2,5" therefore fails and gives null.
    /// </summary>
    private static double? ParseSeconds(string text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double seconds)
            ? seconds : null;

    /// <summary>
    /// The box's value rounded onto the half second, or null when there is no real length to take — empty, or
    /// shorter than half a second. Every save path reads the length through here.
    /// </summary>
    private double? TypedDuration()
    {
        // Empty, unreadable, negative or below-half-second text all give null. For example, "0.3"
        // and "-1" are null, while "0.5" passes on to rounding.
        if (ParseSeconds(_durationText) is not { } seconds || seconds < Seconds.Minimum)
        {
            return null;
        }

        return Seconds.RoundToHalf(seconds);
    }

    /// <summary>The saved keyframe with the typed title and length laid over it.</summary>
    private Keyframe Draft()
    {
        // Title and length are set on the result of Copy(), not on the Keyframe parameter itself.
        Keyframe draft = Keyframe.Copy();
        draft.Title = _title;
        // An unusable typed length falls back to the saved one, so a draft never carries a length
        // that TypedDuration rejects.
        draft.DurationSeconds = TypedDuration() ?? Keyframe.DurationSeconds;
        return draft;
    }

    private void TitleTyped(ChangeEventArgs e)
    {
        // Line breaks typed into the textarea become spaces, so "Dez" Enter "waves" is saved as
        // "Dez waves".
        _title = (e.Value?.ToString() ?? "").ReplaceLineEndings(" ");
        RefreshReadiness();
        ScheduleSave();
    }

    private void DurationTyped(ChangeEventArgs e)
    {
        _durationText = e.Value?.ToString() ?? "";
        RefreshReadiness();
        // The edit is marked pending even when the value cannot save yet, such as "" or "0.".
        // Parent renders between keystrokes then leave the half-typed text alone.
        Typing.MarkPending();

        // Only a valid value saves while typing; anything else waits for the blur.
        if (TypedDuration() != null)
        {
            ScheduleSave();
        }
    }

    /// <summary>
    /// Steps run in order. The text is settled and the save scheduled first, so the FlushEdits at
    /// the end sends it at once instead of after the debounce. Unreadable text such as "" or "abc"
    /// restores the saved length and schedules nothing.
    /// </summary>
    private async Task DurationBlurred()
    {
        // The blur settles the box: a readable value is rounded onto the half second, anything else goes back
        // to the saved length.
        if (ParseSeconds(_durationText) is { } seconds)
        {
            double rounded = Seconds.RoundToHalf(seconds);

            _durationText = rounded.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            // The announcement is made only when rounding changed the value. For example, "2.5"
            // stays "2.5" and is announced silently as nothing.
            if (System.Math.Abs(rounded - seconds) > 1e-9)
            {
                _announcement = $"Rounded to {Seconds.Format(rounded)}.";
            }

            // No save is scheduled when the rounded value equals the saved length. Whatever is
            // scheduled, SendDraft reads the length through TypedDuration, so a box value under
            // half a second never reaches OnChanged.
            if (System.Math.Abs(rounded - Keyframe.DurationSeconds) > 1e-9)
            {
                ScheduleSave();
            }
        }
        else
        {
            _durationText = Keyframe.DurationSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        RefreshReadiness();
        Typing.Settle(MatchesSaved());
        await FlushEdits();
    }

    /// <summary>Starts the delayed save; each keystroke starts it again, so one smooth stream becomes one save.</summary>
    private void ScheduleSave() => Typing.Schedule(() => InvokeAsync(SendDraft));

    /// <summary>
    /// The draft is built when the save fires, not when it is scheduled, so it carries the latest
    /// keystrokes.
    /// </summary>
    private Task SendDraft() => OnChanged.InvokeAsync(Draft());

    /// <summary>Saves a pending edit now and waits for it; used on blur and before the shot is opened.</summary>
    public Task FlushEdits() => _typingOrNull?.Flush() ?? Task.CompletedTask;

    /// <summary>The scene picker: choosing a scene moves the keyframe, choosing "New scene" opens a fresh group one higher than any existing scene.</summary>
    /// <remarks>
    /// Unlike the title, the scene saves at once through <c>OnCommitNow</c> rather than the debounced save.
    /// </remarks>
    private async Task SceneChanged(ChangeEventArgs e)
    {
        string choice = e.Value?.ToString();

        // "New scene" takes the highest existing scene plus one. For example, scenes {1, 3} give
        // 4, and an empty list gives 2. Unparsable text falls back to the current scene, which the
        // next check turns into a no-op.
        int scene = choice == "new"
            ? (Scenes.Count == 0 ? 1 : System.Linq.Enumerable.Max(Scenes)) + 1
            : int.TryParse(choice, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int existing) ? existing : Keyframe.SceneNumber;

        // Choosing the scene the keyframe already has saves nothing.
        if (scene == Keyframe.SceneNumber)
        {
            return;
        }

        // The other fields may still be waiting on their debounce; carrying the draft makes this save theirs too.
        Keyframe draft = Draft();
        // The scene is set on the draft, so the pending title and length go out in this same
        // immediate save.
        draft.SceneNumber = scene;

        await OnCommitNow.InvokeAsync(draft);
    }

    /// <summary>Opens the shot, first saving whatever edit is still pending.</summary>
    private async Task Open()
    {
        await FlushEdits();
        await OnOpen.InvokeAsync();
    }

    /// <summary>Opens the shot on what it still needs, first saving whatever edit is still pending.</summary>
    private async Task OpenOnMissing()
    {
        await FlushEdits();
        await OnOpenOnMissing.InvokeAsync();
    }

    /// <summary>
    /// This receives debounced and blur-flushed drafts of title and length.
    /// </summary>
    [Parameter] public EventCallback<Keyframe> OnChanged { get; set; }

    /// <summary>Saves the keyframe now, for the scene change.</summary>
    [Parameter] public EventCallback<Keyframe> OnCommitNow { get; set; }

    /// <summary>The new zero-based position: one left or one right of this card.</summary>
    [Parameter] public EventCallback<int> OnMove { get; set; }

    /// <summary>Asks the host to pick a start image for this shot.</summary>
    [Parameter] public EventCallback OnPickImage { get; set; }

    /// <summary>Asks the host to clear the shot's start image.</summary>
    [Parameter] public EventCallback OnClearImage { get; set; }

    /// <summary>
    /// This is raised only after pending edits are flushed.
    /// </summary>
    [Parameter] public EventCallback OnOpen { get; set; }

    /// <summary>Asks the host to open the shot on what it still needs.</summary>
    [Parameter] public EventCallback OnOpenOnMissing { get; set; }

    /// <summary>
    /// This is raised only after the remove confirmation.
    /// </summary>
    [Parameter] public EventCallback OnRemove { get; set; }

    /// <summary>Raised when focus enters the card.</summary>
    [Parameter] public EventCallback OnFocused { get; set; }

    /// <summary>
    /// Index is zero-based, and shot numbers are one-based.
    /// </summary>
    private int Number => Index + 1;

    private string CardName => $"Keyframe {Number}";

    private string StartTitle => $"Starts at {RunningTime.Format(StartSeconds)}";

    /// <summary>
    /// The end image belongs to the next keyframe, whose shot number is Number + 1.
    /// </summary>
    private string EndImageName => $"End image: keyframe {Number + 1}'s image";

    private System.Guid _boundID = System.Guid.Empty;

    /// <summary>The form's working state — the typed values and the delayed-save tracker — owned together so the keystroke rules live in one place.</summary>
    /// <remarks>
    /// Created on first use, since its error report reads <see cref="Keyframe"/>.
    /// </remarks>
    private TypedDraft _typingOrNull;

    /// <summary>
    /// The error logger is created on first use. Its message reads Number and the keyframe ID at
    /// the moment the save fails.
    /// </summary>
    private TypedDraft Typing => _typingOrNull ??= new TypedDraft(ex => Logger.AddToErrorLog(ex,
        $"Could not save keyframe {Number} ({Keyframe._id}) after typing stopped.",
        TELTATRO.Common.Logging.LogMetaData.None));

    /// <summary>The form's per-card ID prefix; the HTML ids must be unique on the page.</summary>
    private string Prefix => $"kf-{Keyframe._id:N}-";

    private string _title;
    private string _durationText = "";

    /// <summary>What the screen reader is told right now: a rounding notice, or nothing.</summary>
    private string _announcement = "";

    /// <summary>True while the remove confirmation is showing.</summary>
    private bool _isRemoveOpen;

    /// <summary>True while the row of move and remove actions is folded open.</summary>
    private bool _isMoreOpen;

    /// <summary>True while a start image is being picked for this shot.</summary>
    private bool _isAwaitingPick;

    /// <summary>The picture the shot had when the pick was asked; the answer has landed once the shot names another.</summary>
    private System.Guid? _imageAtPick;

    /// <summary>Set once the picked image lands, so the next render moves focus to the image control.</summary>
    private bool _isFocusPending;

    /// <summary>
    /// Created once for the focus-leave watch and disposed with the card.
    /// </summary>
    private DotNetObjectReference<KeyframeCard> _selfReference;

    /// <summary>Set once the focus-leave watch is on.</summary>
    private bool _isWatchingFocus;

    private ElementReference _card;

    /// <summary>Called by the page's focus tracking when focus has left the whole card; folds the actions row away.</summary>
    [JSInvokable]
    public Task OnFocusLeft() => InvokeAsync(() =>
    {
        // This only acts while the row is open and no remove question is pending.
        if (!_isMoreOpen || _isRemoveOpen)
        {
            // The remove dialog's own confirm and cancel buttons live outside the card, so collapsing here would
            // drop the actions out from under a question still waiting on an answer.
            return;
        }

        _isMoreOpen = false;
        // A call from script is not a UI event on this component, so Blazor does not re-render
        // after it. StateHasChanged is required for the row to fold.
        StateHasChanged();
    });

    private void ToggleMore() => _isMoreOpen = !_isMoreOpen;

    /// <summary>
    /// This is called from outside the card's own event handlers, so it must request the render
    /// itself.
    /// </summary>
    public void ShowActions()
    {
        _isMoreOpen = true;
        StateHasChanged();
    }

    /// <summary>Remembers the shot's current image and asks the host for a new one; <see cref="OnParametersSet"/> moves the focus once the shot's image has actually changed.</summary>
    private Task PickImage()
    {
        // The flag and the current image are set before the host is asked. If the host's answer
        // re-renders this card before the await returns, OnParametersSet must already see the pick
        // as pending.
        _isAwaitingPick = true;
        _imageAtPick = Keyframe.ImageMediaItemID;
        return OnPickImage.InvokeAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The watch is retried after every render until the script reports it is on. The object
        // reference is created once and reused across retries.
        if (!_isWatchingFocus)
        {
            _selfReference ??= DotNetObjectReference.Create(this);

            // Watches focusout bubbling up to this card: the relatedTarget is where focus went, so leaving the
            // whole card collapses the Less/More pair.
            _isWatchingFocus = await Script.Invoke("watchFocusLeave", _card, _selfReference, nameof(OnFocusLeft));
        }

        if (!_isFocusPending)
        {
            return;
        }

        _isFocusPending = false;

        // These IDs must match the render tree. "change" is the ID of both Change buttons, clip
        // frame or not, and "pick" exists only while no picture shows. ShowsPicture uses the same
        // test as the render branch.
        await Script.Invoke("focusElement", Prefix + (ShowsPicture ? "change" : "pick"));
    }

    private void AskRemove() => _isRemoveOpen = true;

    private void CancelRemove() => _isRemoveOpen = false;

    private async Task ConfirmRemove()
    {
        // Like the Remove button, a confirmation taken while a run is in flight is not acted on.
        if (IsBusy)
        {
            return;
        }

        // The dialog closes only after the host's removal completes. If OnRemove throws, it stays
        // open.
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }

    public ValueTask DisposeAsync()
    {
        // Typing is disposed only if it was ever created. The object reference is released along
        // with it.
        _typingOrNull?.Dispose();
        _selfReference?.Dispose();
        return ValueTask.CompletedTask;
    }
}
