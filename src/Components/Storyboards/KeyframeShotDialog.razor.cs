/*
 * Renders a wide modal for editing one keyframe's planned shot: label, shot type, angle, motion,
 * camera movement, transition, source, source reference, asset and status. Every edit copies the
 * current Fields parameter with one property replaced and raises OnChanged with that whole copy.
 * The dialog stores no shot state of its own, so an edit only shows, and later edits only build on
 * it, once the parent passes the updated Fields back in. Asset picking and clearing go to the
 * parent through callbacks. Focus goes to the label field on the first render and, on disposal, to
 * ReturnFocusID when one is given.
 */
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The planned shot on one keyframe and asset choice. It takes the keyframe's number and its
/// sequence, the shot as loaded, the asset shown, and whether this is the last keyframe,
/// reports the whole shot on
/// every change, and says when it closes, so the section applies each change and puts focus
/// back where the keyframe's shot was.
/// </summary>
public class KeyframeShotDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>The element the label edit opens on.</summary>
    public const string LabelID = "kf-shot-label";

    /// <summary>The motion field's id.</summary>
    public const string MotionID = "kf-shot-motion";

    /// <summary>The pick button's id, so focus can return to it after a clear.</summary>
    public const string AssetPickID = "kf-shot-asset-pick";

    /// <summary>The asset's name when no asset is shown.</summary>
    public const string NoAsset = "No asset";

    /// <summary>
    /// The keyframe's position, used for the heading when the label is blank and, plus one, to name
    /// the next keyframe in the hint.
    /// </summary>
    [Parameter, EditorRequired] public int Number { get; set; }

    /// <summary>The shot as loaded; the default lets the dialog render before the section gets it.</summary>
    [Parameter] public ShotFields Fields { get; set; } = ShotFields.Empty;

    /// <summary>Whether this is the last keyframe, which decides the transition reads as the video's ending.</summary>
    [Parameter] public bool IsLast { get; set; }

    /// <summary>The asset the keyframe shows, after the section resolves it; none when it wasn't resolved.</summary>
    [Parameter] public MediaItem? Asset { get; set; }

    /// <summary>Whether the keyframe shows an asset, resolved or not, which decides whether the Clear button shows.</summary>
    [Parameter] public bool HasAssetID { get; set; }

    /// <summary>Raised with the whole shot on every change to it.</summary>
    [Parameter] public EventCallback<ShotFields> OnChanged { get; set; }

    /// <summary>Raised when the Pick button asks for the media pool; the rest is the media-pool picker's own.</summary>
    [Parameter] public EventCallback OnPickAsset { get; set; }

    /// <summary>Raised when the Clear button asks to forget the asset.</summary>
    [Parameter] public EventCallback OnClearAsset { get; set; }

    /// <summary>Raised when the dialog asks to be closed.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>The element the section passes the focus back to when the dialog goes.</summary>
    [Parameter] public string? ReturnFocusID { get; set; }

    /// <summary>
    /// Runs the page's script functions that move focus and place the caret; used after the first
    /// render, after a clear, and on disposal.
    /// </summary>
    [Inject] private VideoProducerScript Script { get; set; } = null!;

    /// <summary>
    /// True only when an asset was resolved and it is not flagged missing. A resolved but missing
    /// asset therefore shows NoAsset with the empty styling, while HasAssetID can still show the
    /// Clear button for it.
    /// </summary>
    private bool HasAsset => Asset is { IsMissing: false };

    /// <summary>The heading's number: the label when the keyframe has one, the position otherwise.</summary>
    private string Heading => string.IsNullOrWhiteSpace(Fields.Label)
        ? Number.ToString(CultureInfo.InvariantCulture)
        : Fields.Label.Trim();

    /// <summary>The asset's file name, or <see cref="NoAsset"/> when none.</summary>
    private string AssetName => HasAsset ? MediaPaths.FileNameOf(Asset!.RelativePath) : NoAsset;

    /// <summary>How the transition field reads on this keyframe.</summary>
    private string Hint => IsLast
        ? "Saved as you type. This is the last keyframe, so the transition is the video's ending."
        : $"Saved as you type. The transition leads into keyframe {Number + 1}.";

    /// <summary>
    /// The sequence numbers are constants tied to each call site, and Blazor's diff matches frames
    /// by them. Options built inside a foreach share one set of numbers across iterations. New
    /// elements need numbers of their own rather than a renumbering of existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        // The heading follows the label as it is typed. A label of " 17a " gives "Shot — keyframe
        // 17a", and a blank label on keyframe 4 gives "Shot — keyframe 4".
        builder.AddComponentParameter(1, "Title", "Shot — keyframe " + Heading);
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(3, "Size", ModalSize.Wide);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "vp-shot-dialog");

            // Label, shot type and angle.
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "vp-shot-row-three");

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "vp-field");
            content.OpenElement(11, "label");
            content.AddAttribute(12, "for", LabelID);
            content.AddContent(13, "Label");
            content.CloseElement();
            content.AddMarkupContent(14, "\n                    ");
            content.OpenElement(15, "input");
            content.AddAttribute(16, "id", LabelID);
            content.AddAttribute(17, "class", "vp-input");
            content.AddAttribute(18, "type", "text");
            content.AddAttribute(19, "autocomplete", "off");
            content.AddAttribute(20, "placeholder", "Such as 17a");
            content.AddAttribute(21, "value", Fields.Label);
            // Fires on every keystroke and sends a copy of Fields with only Label replaced. Fields
            // is not assigned here, so two quick edits to different fields both start from
            // whatever Fields the parent last passed in.
            content.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Change(Fields with { Label = Text(e) })));
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(23, "\n                ");
            content.OpenElement(24, "div");
            content.AddAttribute(25, "class", "vp-field");
            content.AddMarkupContent(26, "<label for=\"kf-shot-type\">Shot type</label>\n                    ");
            content.OpenComponent<SuggestionBox>(27);
            content.AddComponentParameter(28, "ID", "kf-shot-type");
            content.AddComponentParameter(29, "Label", "Shot type");
            // The SuggestionBox reports its text through ValueChanged, and that text becomes
            // ShotType unchanged, with no trimming or checking against the suggestion list.
            content.AddComponentParameter(30, "Suggestions", CameraSuggestions.CardShotTypes);
            content.AddComponentParameter(31, "Value", Fields.ShotType);
            content.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this,
                (string text) => Change(Fields with { ShotType = text })));
            content.CloseComponent();
            content.CloseElement();

            content.AddMarkupContent(33, "\n                ");
            content.OpenElement(34, "div");
            content.AddAttribute(35, "class", "vp-field");
            content.AddMarkupContent(36, "<label for=\"kf-shot-angle\">Angle</label>\n                    ");
            content.OpenComponent<SuggestionBox>(37);
            content.AddComponentParameter(38, "ID", "kf-shot-angle");
            content.AddComponentParameter(39, "Label", "Angle");
            content.AddComponentParameter(40, "Suggestions", CameraSuggestions.CardAngles);
            content.AddComponentParameter(41, "Value", Fields.Angle);
            content.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this,
                (string text) => Change(Fields with { Angle = text })));
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();

            // Motion.
            content.AddMarkupContent(43, "\n            ");
            content.OpenElement(44, "div");
            content.AddAttribute(45, "class", "vp-field");
            content.OpenElement(46, "label");
            content.AddAttribute(47, "for", MotionID);
            content.AddContent(48, "Motion");
            content.CloseElement();
            content.AddMarkupContent(49, "\n                ");
            // The motion text goes into Fields.Motion on every input event, in the same way as the
            // label.
            content.OpenElement(50, "textarea");
            content.AddAttribute(51, "id", MotionID);
            content.AddAttribute(52, "class", "vp-input vp-textarea");
            content.AddAttribute(53, "rows", "3");
            content.AddAttribute(54, "aria-describedby", "kf-shot-motion-hint");
            content.AddAttribute(55, "value", Fields.Motion);
            content.AddAttribute(56, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Change(Fields with { Motion = Text(e) })));
            content.CloseElement();
            content.AddMarkupContent(57, "\n                ");
            content.AddMarkupContent(58, "<p id=\"kf-shot-motion-hint\" class=\"vp-hint\">What moves in the shot, and how.</p>");
            content.CloseElement();

            // Camera movement and transition.
            content.AddMarkupContent(59, "\n            ");
            content.OpenElement(60, "div");
            content.AddAttribute(61, "class", "vp-field-row");

            content.OpenElement(62, "div");
            content.AddAttribute(63, "class", "vp-field");
            content.AddMarkupContent(64, "<label for=\"kf-shot-camera\">Camera movement</label>\n                    ");
            content.OpenComponent<SuggestionBox>(65);
            content.AddComponentParameter(66, "ID", "kf-shot-camera");
            content.AddComponentParameter(67, "Label", "Camera movement");
            content.AddComponentParameter(68, "Suggestions", CameraSuggestions.Movements);
            content.AddComponentParameter(69, "Value", Fields.CameraMovement);
            content.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<string>(this,
                (string text) => Change(Fields with { CameraMovement = text })));
            content.CloseComponent();
            content.CloseElement();

            content.AddMarkupContent(71, "\n                ");
            content.OpenElement(72, "div");
            content.AddAttribute(73, "class", "vp-field");
            content.AddMarkupContent(74, "<label for=\"kf-shot-transition\">Transition</label>\n                    ");
            content.OpenElement(75, "input");
            content.AddAttribute(76, "id", "kf-shot-transition");
            content.AddAttribute(77, "class", "vp-input");
            content.AddAttribute(78, "type", "text");
            content.AddAttribute(79, "autocomplete", "off");
            content.AddAttribute(80, "placeholder", "Such as a hard cut or a slow fade");
            content.AddAttribute(81, "value", Fields.Transition);
            // The transition is free text. The hint paragraph below tells the user whether it
            // leads into the next keyframe or ends the video, depending on IsLast.
            content.AddAttribute(82, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Change(Fields with { Transition = Text(e) })));
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            // Source and source reference.
            content.AddMarkupContent(83, "\n            ");
            content.OpenElement(84, "div");
            content.AddAttribute(85, "class", "vp-field-row");

            content.OpenElement(86, "div");
            content.AddAttribute(87, "class", "vp-field");
            content.AddMarkupContent(88, "<label for=\"kf-shot-source\">Source</label>\n                    ");
            content.OpenElement(89, "select");
            content.AddAttribute(90, "id", "kf-shot-source");
            content.AddAttribute(91, "class", "vp-input");
            // A null Source renders as an empty value, which selects the "Not set" option.
            // Otherwise the enum member's name selects the matching option.
            content.AddAttribute(92, "value", Fields.Source?.ToString() ?? "");
            content.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SourceChanged));
            content.OpenElement(94, "option");
            // The attribute is added with no value, so this option's value is empty. Choosing it
            // sends an empty string, which SourceChanged turns back into a null Source.
            content.AddAttribute(95, "value");
            content.AddContent(96, "Not set");
            content.CloseElement();
            // Builds one option per KeyframeSource member in declaration order. The value is the
            // member's name, so SourceChanged can parse it back, and the visible text comes from
            // KeyframeSourceNames.
            foreach (var source in Enum.GetValues<KeyframeSource>())
            {
                content.OpenElement(97, "option");
                content.AddAttribute(98, "value", source.ToString());
                content.AddContent(99, KeyframeSourceNames.For(source));
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(100, "\n                ");
            content.OpenElement(101, "div");
            content.AddAttribute(102, "class", "vp-field");
            content.AddMarkupContent(103, "<label for=\"kf-shot-source-reference\">Source reference</label>\n                    ");
            content.OpenElement(104, "input");
            content.AddAttribute(105, "id", "kf-shot-source-reference");
            content.AddAttribute(106, "class", "vp-input");
            content.AddAttribute(107, "type", "text");
            content.AddAttribute(108, "autocomplete", "off");
            content.AddAttribute(109, "placeholder", "A route to record, or a file name");
            content.AddAttribute(110, "value", Fields.SourceReference);
            content.AddAttribute(111, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Change(Fields with { SourceReference = Text(e) })));
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            // Asset and status.
            content.AddMarkupContent(112, "\n            ");
            content.OpenElement(113, "div");
            content.AddAttribute(114, "class", "vp-field-row");

            content.OpenElement(115, "div");
            content.AddAttribute(116, "class", "vp-field");
            content.AddMarkupContent(117, "<span id=\"kf-shot-asset-label\" class=\"vp-field-label\">Asset</span>\n                    ");
            content.OpenElement(118, "div");
            content.AddAttribute(119, "class", "vp-shot-asset");
            content.AddAttribute(120, "role", "group");
            content.AddAttribute(121, "aria-labelledby", "kf-shot-asset-label");
            content.OpenElement(122, "span");
            content.AddAttribute(123, "id", "kf-shot-asset-name");
            // The extra class styles the name as empty whenever HasAsset is false, which includes
            // an asset that is flagged missing.
            content.AddAttribute(124, "class", "vp-shot-asset-name" + (HasAsset ? "" : " vp-notes-empty"));
            content.AddContent(125, AssetName);
            content.CloseElement();
            content.AddMarkupContent(126, "\n                        ");
            content.OpenElement(127, "button");
            content.AddAttribute(128, "type", "button");
            content.AddAttribute(129, "id", AssetPickID);
            content.AddAttribute(130, "class", "vp-btn vp-btn-tiny");
            content.AddAttribute(131, "aria-describedby", "kf-shot-asset-name");
            // Only raises OnPickAsset. Choosing the asset and passing the new Asset and HasAssetID
            // back in are left to the parent.
            content.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPickAsset));
            content.AddContent(133, "Pick from media pool…");
            content.CloseElement();
            // Keyed to HasAssetID rather than HasAsset, so an asset reference that did not
            // resolve, or resolved to a missing file, can still be cleared.
            if (HasAssetID)
            {
                content.OpenElement(134, "button");
                content.AddAttribute(135, "type", "button");
                content.AddAttribute(136, "id", "kf-shot-asset-clear");
                content.AddAttribute(137, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
                content.AddAttribute(138, "aria-label", "Clear the asset");
                content.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsset));
                content.AddContent(140, "Clear");
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(141, "\n                ");
            content.OpenElement(142, "div");
            content.AddAttribute(143, "class", "vp-field");
            content.AddMarkupContent(144, "<label for=\"kf-shot-status\">Status</label>\n                    ");
            content.OpenElement(145, "select");
            content.AddAttribute(146, "id", "kf-shot-status");
            content.AddAttribute(147, "class", "vp-input");
            // Status is not nullable here, so there is no "Not set" option, and the member's name
            // always matches one of the options built below.
            content.AddAttribute(148, "value", Fields.Status.ToString());
            content.AddAttribute(149, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StatusChanged));
            foreach (var status in Enum.GetValues<KeyframeStatus>())
            {
                content.OpenElement(150, "option");
                content.AddAttribute(151, "value", status.ToString());
                content.AddContent(152, KeyframeStatusNames.For(status));
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(153, "\n            ");
            content.OpenElement(154, "p");
            content.AddAttribute(155, "id", "kf-shot-hint");
            content.AddAttribute(156, "class", "vp-hint");
            // Hint switches on IsLast. For keyframe 3 that is not last it reads "The transition
            // leads into keyframe 4."; for the last keyframe it says the transition is the video's
            // ending.
            content.AddContent(157, Hint);
            content.CloseElement();

            content.CloseElement();
        }));
        builder.AddAttribute(158, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(159, "button");
            footer.AddAttribute(160, "type", "button");
            footer.AddAttribute(161, "class", "vp-btn vp-btn-primary");
            footer.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            footer.AddContent(163, "Done");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs its focus work only on the first render, so later re-renders after each edit do not
    /// move the caret. Focus comes first and the caret goes to the end second, so an existing label
    /// such as "17" is extended by typing rather than replaced.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        await Script.Invoke("focusElement", LabelID);
        await Script.Invoke("placeCaretAtEnd", LabelID);
    }

    /// <summary>
    /// A null event value becomes an empty string, so cleared fields are sent as "" rather than
    /// null.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? "";

    private Task Change(ShotFields fields) => OnChanged.InvokeAsync(fields);

    /// <summary>
    /// An empty value, or any text that is not a KeyframeSource name, gives a null Source. An
    /// OnChanged is still raised in that case, so picking "Not set" clears the source.
    /// </summary>
    private Task SourceChanged(ChangeEventArgs e) => Change(Fields with
    {
        Source = Enum.TryParse(Text(e), out KeyframeSource source) ? source : null,
    });

    /// <summary>
    /// When the value does not parse, no change is raised at all, so Status keeps its last value
    /// instead of being reset.
    /// </summary>
    private Task StatusChanged(ChangeEventArgs e) =>
        Enum.TryParse(Text(e), out KeyframeStatus status) ? Change(Fields with { Status = status }) : Task.CompletedTask;

    /// <summary>
    /// Waits for the parent's clear handler to finish before moving focus. Once the parent passes
    /// HasAssetID as false, the Clear button stops rendering, so focus goes to the pick button,
    /// which always renders.
    /// </summary>
    private async Task ClearAsset()
    {
        await OnClearAsset.InvokeAsync();
        await Script.Invoke("focusElement", AssetPickID);
    }

    /// <summary>
    /// Only asks the parent to close. When the parent stops rendering the dialog, Blazor disposes
    /// it and DisposeAsync returns the focus.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// With no ReturnFocusID, nothing is focused and focus stays wherever the browser leaves it
    /// after the dialog's markup is removed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (ReturnFocusID is not null) await Script.Invoke("focusElement", ReturnFocusID);
    }
}
