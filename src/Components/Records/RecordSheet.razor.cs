/*
 * Renders one reference-image record as a Blazor component in one of two states. With an image, it
 * shows a framed thumbnail that can be enlarged, a picture-out-of-date notice, fix-up, change and
 * clear buttons, and toggles that reveal the prompt and the takes. Without one, it shows the
 * prompt, a pick button and a drop area. Picking or clearing stores the current ReferenceID and
 * hands off to the parent. When the parent later passes a different ID, OnParametersSet marks
 * focus as pending and OnAfterRenderAsync moves focus to the change or pick button. Prompt text is
 * never kept locally: each keystroke goes out through PromptChanged and comes back as the Prompt
 * parameter.
 */
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// All open and pending flags below belong to the current IDPrefix, and OnParametersSet clears them
/// when the prefix changes.
/// </summary>
public class RecordSheet : BlurCommitEditor
{
    /// <summary>
    /// Cascaded and nullable. When it or its Storyboard is null, CanFixUp is false, PictureRecordOf
    /// returns null and FixedPerson for a picture take is null.
    /// </summary>
    [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }
    /// <summary>
    /// Supplies the timestamp that ConfirmPicture passes to PictureStamps.Confirm.
    /// </summary>
    [Inject] private TimeProvider Time { get; set; } = null!;
    /// <summary>
    /// Used both to resolve the shown display path and to look up an optional IPictureChangeSource
    /// service.
    /// </summary>
    [Inject] private IServiceProvider Provider { get; set; } = null!;
    [Inject] private VideoProducerScript Script { get; set; } = null!;
    /// <summary>
    /// Every element id is built from this prefix, such as IDPrefix + "change". Focus scripts find
    /// their targets through these ids.
    /// </summary>
    [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter, EditorRequired] public string DragZone { get; set; } = "";
    [Parameter] public string Prompt { get; set; } = "";
    [Parameter, EditorRequired] public string PromptLabel { get; set; } = "";
    [Parameter] public string PromptHint { get; set; } = "";
    [Parameter] public string DropHint { get; set; } = "";
    /// <summary>
    /// Counts as an image only together with a non-missing Image. PickImage and ClearImage compare
    /// it against _imageBeforeChange.
    /// </summary>
    [Parameter] public Guid? ReferenceID { get; set; }
    [Parameter] public MediaItem? Image { get; set; }
    /// <summary>
    /// Receives the whole textarea text on every input event. The textarea shows whatever Prompt
    /// the parent passes back.
    /// </summary>
    [Parameter] public EventCallback<string> PromptChanged { get; set; }
    /// <summary>
    /// When supplied, this replaces the built-in PromptField in both states and is wrapped in
    /// vp-shot-section instead of vp-field.
    /// </summary>
    [Parameter] public RenderFragment? PromptArea { get; set; }
    /// <summary>
    /// When null, there is no takes toggle, no takes list, no send button and no fix-up, and
    /// PictureRecordOf yields null.
    /// </summary>
    [Parameter] public TakeTarget? TakeTarget { get; set; }
    [Parameter] public string TakesSubject { get; set; } = "";
    /// <summary>
    /// Raised by PickImage, which serves both the pick button and the change button. OnClear is
    /// raised by ClearImage.
    /// </summary>
    [Parameter] public EventCallback OnPick { get; set; }
    [Parameter] public EventCallback OnClear { get; set; }

    private bool _isPromptOpen;
    private bool _isTakesOpen;
    /// <summary>
    /// Holds the prefix the current flags were set under. It starts empty, so the first parameters
    /// with a non-empty prefix run the reset.
    /// </summary>
    private string _shownPrefix = "";
    private string PromptID => IDPrefix + "prompt";
    private string TakesPrefix => IDPrefix + "takes";
    /// <summary>
    /// For example, PromptLabel "Prompt" and TakesSubject "the hero" give "the prompt for the
    /// hero".
    /// </summary>
    private string PromptSubject => "the " + PromptLabel.ToLowerInvariant() + " for " + TakesSubject;
    private string CopyAccessibleName => "Copy " + PromptSubject;

    /// <summary>
    /// All three conditions must hold, so a record whose media item is missing renders the empty
    /// state with its pick button.
    /// </summary>
    private bool HasImage => ReferenceID is not null && Image is not null && !Image.IsMissing;

    /// <summary>The fix-up prompt needs a shown image, a take target and a storyboard to work in.</summary>
    private bool CanFixUp => HasImage && TakeTarget is not null && Handle?.Storyboard is not null;

    /// <summary>The person the fix-up names: the take's subject for a character take, or the character
    /// sheet holding the subject variant for an outfit's picture take. Null where no such person exists.</summary>
    private KeyframeCharacter? FixedPerson => TakeTarget switch
    {
        { Kind: TakeTargetKind.Character } target => new KeyframeCharacter(target.SubjectID, null),
        { Kind: TakeTargetKind.Picture } target =>
            Handle?.Storyboard?.CharacterSheets.FirstOrDefault(sheet => sheet.Variants.Any(variant => variant._id == target.SubjectID)) is { } sheet
                ? new KeyframeCharacter(sheet._id, target.SubjectID)
                : null,
        _ => null
    };
    /// <summary>
    /// Set by PickImage or ClearImage and kept until OnParametersSet sees ReferenceID differ from
    /// _imageBeforeChange.
    /// </summary>
    private bool _isAwaitingImageChange;
    /// <summary>
    /// Set when that difference is seen, and consumed by the next OnAfterRenderAsync.
    /// </summary>
    private bool _isFocusPending;
    private Guid? _imageBeforeChange;
    private bool _isFixUpOpen;

    /// <summary>
    /// Both states sit inside one outer div. The fix-up dialog and the enlarged picture render
    /// after it, outside that div. Sequence numbers are fixed per call site, so each branch keeps
    /// its own range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-record-sheet");
        if (HasImage)
        {
            // HasImage has already ruled out null, so the non-null assertion only silences the
            // compiler.
            var image = Image!;

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "vp-record-sheet-frame");
            // These drag attributes match those on the empty-state block, so both states expose
            // the same DragZone for media.
            builder.AddAttribute(4, "data-drag-zone", DragZone);
            builder.AddAttribute(5, "data-axis", "none");
            builder.AddAttribute(6, "data-drag-accepts", "media");
            builder.AddAttribute(7, "data-drag-refusal", "Reference images must be images");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "id", IDPrefix + "enlarge");
            builder.AddAttribute(11, "class", "vp-shot-image-open");
            builder.AddAttribute(12, "aria-label", Label + ": enlarge the image");
            builder.AddAttribute(13, "title", "Double-click or press Enter to enlarge");
            // Double-clicking enlarges the picture. A single mouse click goes to
            // EnlargeFromKeyboard, which ignores it.
            builder.AddAttribute(14, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enlarge));
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnlargeFromKeyboard));
            builder.OpenComponent<MediaThumb>(16);
            builder.AddComponentParameter(17, "RelativePath", image.RelativePath);
            builder.AddComponentParameter(18, "Kind", image.Kind);
            builder.AddComponentParameter(19, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, " ");

            builder.OpenComponent<PictureOutOfDateNotice>(21);
            builder.AddComponentParameter(22, "ID", IDPrefix + "picture-out-of-date");
            // May be null when no picture record matches the take target's subject.
            builder.AddComponentParameter(23, "Record", PictureRecordOf());
            builder.AddComponentParameter(24, "Subject", Label);
            builder.AddComponentParameter(25, "OnConfirm", EventCallback.Factory.Create(this, ConfirmPicture));
            builder.AddComponentParameter(26, "OnMakeNewPicture", EventCallback.Factory.Create(this, MakeNewPicture));
            builder.CloseComponent();
            builder.AddMarkupContent(27, " ");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "vp-record-sheet-actions");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "vp-record-sheet-file");
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "id", IDPrefix + "path");
            builder.AddAttribute(34, "class", "vp-picker-path vp-record-sheet-path");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "vp-visually-hidden");
            builder.AddContent(37, Label);
            builder.AddContent(38, ": ");
            builder.CloseElement();
            // The shown path comes from MediaPaths using the service provider, not from
            // RelativePath as it stands.
            builder.AddContent(39, MediaPaths.DisplayPathOf(Provider, image.RelativePath));
            builder.CloseElement();
            builder.AddMarkupContent(40, " ");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "vp-record-sheet-image-actions");
            // The button appears only when a fix-up dialog could be opened, so a click always
            // leads to a dialog.
            if (CanFixUp)
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "type", "button");
                builder.AddAttribute(45, "id", IDPrefix + "fix-up");
                builder.AddAttribute(46, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
                builder.AddAttribute(47, "aria-label", Label + ": make a fix-up prompt");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isFixUpOpen = true; }));
                builder.AddContent(49, "Fix-up prompt…");
                builder.CloseElement();
            }
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "id", IDPrefix + "change");
            builder.AddAttribute(53, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(54, "aria-label", Label + ": change the image");
            // Change reuses PickImage, so replacing an image follows the same focus path as a
            // first pick.
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
            builder.AddContent(56, "Change…");
            builder.CloseElement();
            builder.AddMarkupContent(57, " ");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "id", IDPrefix + "clear");
            builder.AddAttribute(61, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(62, "aria-label", Label + ": clear the image");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearImage));
            builder.AddContent(64, "Clear");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, " ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "vp-record-sheet-toggles");
            builder.OpenComponent<RecordToggle>(68);
            builder.AddComponentParameter(69, "IDPrefix", PromptID);
            // The label follows the open state: "Hide prompt" when it is open, "Show prompt" when
            // it is closed.
            builder.AddComponentParameter(70, "Text", _isPromptOpen ? "Hide prompt" : "Show prompt");
            builder.AddComponentParameter(71, "IsOpen", _isPromptOpen);
            builder.AddComponentParameter(72, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => { _isPromptOpen = value; }));
            builder.CloseComponent();
            if (TakeTarget is not null)
            {
                builder.OpenComponent<RecordToggle>(73);
                builder.AddComponentParameter(74, "IDPrefix", TakesPrefix);
                builder.AddComponentParameter(75, "Text", "Takes");
                builder.AddComponentParameter(76, "AccessibleName", "Takes for " + TakesSubject);
                builder.AddComponentParameter(77, "IsOpen", _isTakesOpen);
                builder.AddComponentParameter(78, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => { _isTakesOpen = value; }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The id PromptID + "-body" is what the focusFirstIn call in OnAfterRenderAsync
            // searches within.
            if (_isPromptOpen)
            {
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "id", PromptID + "-body");
                builder.AddAttribute(81, "class", PromptArea is null ? "vp-field" : "vp-shot-section");
                // The image state uses 6 rows, while the empty state uses 8 because the prompt is
                // then the main content.
                builder.AddContent(82, PromptArea ?? PromptField(6));
                builder.CloseElement();
            }
            // TakeTarget is checked again because _isTakesOpen is cleared only on a prefix change,
            // so it can stay true after the target becomes null.
            if (_isTakesOpen && TakeTarget is not null)
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "id", TakesPrefix + "-body");
                builder.AddAttribute(85, "class", "vp-ref-takes-body");
                builder.OpenComponent<TakeBlock>(86);
                builder.AddComponentParameter(87, "Target", TakeTarget);
                builder.AddComponentParameter(88, "IDPrefix", TakesPrefix);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        else
        {
            // With no image, the prompt is always shown and has no toggle.
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "vp-record-sheet-empty");
            builder.AddAttribute(91, "data-drag-zone", DragZone);
            builder.AddAttribute(92, "data-axis", "none");
            builder.AddAttribute(93, "data-drag-accepts", "media");
            builder.AddAttribute(94, "data-drag-refusal", "Reference images must be images");
            if (PromptArea is null)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "vp-field");
                builder.AddContent(97, PromptField(8));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "vp-shot-section");
                builder.AddContent(100, PromptArea);
                builder.CloseElement();
            }
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "vp-record-sheet-pick");
            // Without PromptArea, the PromptField label already names the field. With one, this
            // span gives the pick area its Label.
            if (PromptArea is not null)
            {
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "id", IDPrefix + "pick-label");
                builder.AddAttribute(105, "class", "vp-field-label");
                builder.AddContent(106, Label);
                builder.CloseElement();
            }
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "type", "button");
            builder.AddAttribute(109, "id", IDPrefix + "pick");
            builder.AddAttribute(110, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(111, "aria-label", Label + ": pick an image");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImage));
            builder.AddContent(113, "Pick image…");
            builder.CloseElement();
            builder.AddMarkupContent(114, " ");
            builder.OpenElement(115, "p");
            builder.AddAttribute(116, "class", "vp-hint");
            builder.AddContent(117, DropHint);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // In this state the takes render through ReferenceTakes without a toggle, while the
            // image state puts a TakeBlock behind the Takes toggle.
            if (TakeTarget is not null)
            {
                builder.OpenComponent<ReferenceTakes>(118);
                builder.AddComponentParameter(119, "Target", TakeTarget);
                builder.AddComponentParameter(120, "IDPrefix", TakesPrefix);
                builder.AddComponentParameter(121, "Subject", TakesSubject);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        // CanFixUp is checked again because the image or storyboard can vanish while _isFixUpOpen
        // is still true.
        if (_isFixUpOpen && CanFixUp)
        {
            builder.OpenComponent<FixUpPromptDialog>(122);
            builder.AddComponentParameter(123, "Title", "Fix-up prompt for " + TakesSubject);
            // CanFixUp guarantees Handle.Storyboard, and HasImage inside it guarantees
            // ReferenceID, so both assertions hold here.
            builder.AddComponentParameter(124, "Storyboard", Handle!.Storyboard);
            builder.AddComponentParameter(125, "ImageMediaItemID", ReferenceID!.Value);
            // This can be null, for example for a picture take whose subject is in no character
            // sheet's variants.
            builder.AddComponentParameter(126, "FixedPerson", FixedPerson);
            builder.AddComponentParameter(127, "MediaByID", Handle.MediaByID);
            builder.AddComponentParameter(128, "Target", TakeTarget);
            builder.AddComponentParameter(129, "OnClose", EventCallback.Factory.Create(this, () => { _isFixUpOpen = false; }));
            // Going to an attachment only closes the dialog. The PromptAttachment argument is not
            // used.
            builder.AddComponentParameter(130, "OnGoTo", EventCallback.Factory.Create<PromptAttachment>(this, () => { _isFixUpOpen = false; }));
            builder.CloseComponent();
        }
        if (_isEnlarged && HasImage)
        {
            builder.OpenComponent<EnlargedPicture>(131);
            builder.AddComponentParameter(132, "ID", IDPrefix + "enlarged");
            builder.AddComponentParameter(133, "Image", Image);
            // The title joins Label and what MediaPaths.FileNameOf returns for the path with a
            // middle dot.
            builder.AddComponentParameter(134, "Title", Label + " · " + MediaPaths.FileNameOf(Image!.RelativePath));
            builder.AddComponentParameter(135, "AccessibleName", Label);
            builder.AddComponentParameter(136, "OnClose", EventCallback.Factory.Create(this, () => { _isEnlarged = false; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs before each render that follows new parameters. It reconciles local flags with the
    /// record now shown.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_shownPrefix != IDPrefix)
        {
            _shownPrefix = IDPrefix;
            // A new prefix means a different record, so open panels, dialogs and a pending image
            // change must not carry over to it.
            _isPromptOpen = _isTakesOpen = _isAwaitingImageChange = _isFixUpOpen = _isEnlarged = false;
        }
        // This closes the enlarged view once the parent removes or loses the image.
        if (!HasImage) _isEnlarged = false;
        // Example: the pick starts with ReferenceID A and stores A, then the parent passes B.
        // Since B differs from A, focus becomes pending. Clearing works the same way, because A
        // becomes null. A cancelled pick leaves the ID as A, so waiting continues.
        if (_isAwaitingImageChange && ReferenceID != _imageBeforeChange)
        {
            _isAwaitingImageChange = false;
            _isFocusPending = true;
        }
    }

    /// <summary>
    /// A null event value is reported as the empty string.
    /// </summary>
    private async Task PromptTyped(ChangeEventArgs e)
    {
        await PromptChanged.InvokeAsync(e.Value?.ToString() ?? "");
        // Edited runs only after the parent has received the new text.
        await Edited();
    }

    /// <summary>
    /// Finds the stamp record whose ID equals the take target's SubjectID. The result is null
    /// without a target, without a storyboard or without a match.
    /// </summary>
    private PictureRecord? PictureRecordOf() => TakeTarget is not null && Handle?.Storyboard is not null
        ? PictureStamps.Of(Handle.Storyboard).FirstOrDefault(record => record.ID == TakeTarget.SubjectID)
        : null;

    /// <summary>
    /// Commits only when a record exists and PictureStamps.Confirm returns true, and does nothing
    /// otherwise. The change source is a registered IPictureChangeSource if there is one, else
    /// PictureChangeSource.Screen.
    /// </summary>
    private Task ConfirmPicture()
        => PictureRecordOf() is { } record &&
           PictureStamps.Confirm(record, Provider.GetService(typeof(IPictureChangeSource)) as IPictureChangeSource ?? PictureChangeSource.Screen, Time.GetUtcNow())
            ? Commit()
            : Task.CompletedTask;

    private bool _isRequestFocusPending;

    /// <summary>
    /// The prompt body exists only after the next render, so focus is requested here and carried
    /// out in OnAfterRenderAsync.
    /// </summary>
    private void MakeNewPicture()
    {
        _isPromptOpen = true;
        _isRequestFocusPending = true;
    }

    private bool _isEnlarged;

    private void Enlarge()
    {
        if (HasImage) _isEnlarged = true;
    }

    /// <summary>
    /// Browsers give a click raised from the keyboard on a button a Detail of 0 and a mouse click
    /// its click count. So only Enter or Space enlarges through this handler.
    /// </summary>
    private void EnlargeFromKeyboard(MouseEventArgs args)
    {
        if (args.Detail == 0) Enlarge();
    }

    /// <summary>
    /// The ID is stored before the parent is invoked, so OnParametersSet can tell whether the
    /// parent changed it.
    /// </summary>
    private Task PickImage()
    {
        _isAwaitingImageChange = true;
        _imageBeforeChange = ReferenceID;
        return OnPick.InvokeAsync();
    }

    private Task ClearImage()
    {
        _isAwaitingImageChange = true;
        _imageBeforeChange = ReferenceID;
        return OnClear.InvokeAsync();
    }

    /// <summary>
    /// The two focus requests are independent, and both can run in the same pass, in this order.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isRequestFocusPending)
        {
            _isRequestFocusPending = false;
            // Making a new picture opens the prompt and focuses its first live control:
            // an enabled send button, else the textarea, else the copyable block.
            await Script.Invoke("focusFirstIn", PromptID + "-body",
                new[] { ".vp-send-button:not([disabled])", "textarea", ".vp-copyable-block" });
        }
        if (!_isFocusPending) return;
        _isFocusPending = false;
        // This targets the control that exists after the change. A new image leads to IDPrefix +
        // "change", and a cleared one to IDPrefix + "pick".
        await Script.Invoke("focusElement", IDPrefix + (HasImage ? "change" : "pick"));
    }

    /// <summary>The prompt as a wrapping textarea, with its copy button and, where there is a take
    /// target, its send button.</summary>
    private RenderFragment PromptField(int rows) => builder =>
    {
        // This is a separate fragment, so its sequence numbers restart at 0 without clashing with
        // BuildRenderTree.
        builder.AddMarkupContent(0, " ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "vp-label-row");
        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "for", PromptID);
        builder.AddContent(5, PromptLabel);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "vp-copy-pair");
        builder.OpenComponent<CopyButton>(9);
        // Passing a delegate means the button reads Prompt when it runs, not the text captured at
        // render time.
        builder.AddComponentParameter(10, "Text", new Func<string>(() => Prompt));
        builder.AddComponentParameter(11, "AccessibleName", CopyAccessibleName);
        builder.CloseComponent();
        // The send button appears only with a take target, and it is given the same delegate and
        // the phrase built by PromptSubject.
        if (TakeTarget is { } target)
        {
            builder.OpenComponent<SendToWeissButton>(12);
            builder.AddComponentParameter(13, "ID", PromptID + "-send");
            builder.AddComponentParameter(14, "Text", new Func<string>(() => Prompt));
            builder.AddComponentParameter(15, "Target", target);
            builder.AddComponentParameter(16, "Subject", PromptSubject);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "textarea");
        builder.AddAttribute(19, "id", PromptID);
        builder.AddAttribute(20, "class", "vp-input vp-textarea");
        builder.AddAttribute(21, "rows", rows);
        // This links the textarea to the hint paragraph below, whose id is built the same way.
        builder.AddAttribute(22, "aria-describedby", PromptID + "-hint");
        // The value flows one way from the Prompt parameter. Typing is reported by oninput and
        // shows up again through the parent.
        builder.AddAttribute(23, "value", Prompt);
        builder.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PromptTyped));
        // Leaving the textarea hands off to the inherited Blur handler.
        builder.AddAttribute(25, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "id", PromptID + "-hint");
        builder.AddAttribute(29, "class", "vp-hint");
        builder.AddContent(30, PromptHint);
        builder.CloseElement();
        builder.AddMarkupContent(31, " ");
    };
}
