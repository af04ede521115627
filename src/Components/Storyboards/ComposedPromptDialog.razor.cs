/*
 * Shows the fully composed video prompt for one keyframe, with the start and end images it refers
 * to, and lets the user write that prompt into a file in the storyboard's prompts folder.
 * OnParametersSet runs before each render. It resolves the keyframe's image and the next
 * keyframe's image through MediaByID, builds the composed text from their file names, and caches
 * everything BuildRenderTree reads. The footer's write button goes through WriteFile. When the
 * file already exists and was not overwritten, the dialog switches into a replace question.
 * OnAfterRenderAsync then moves focus to the Keep button. Reveal failures and write failures both
 * end up in the shared _error message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

public class ComposedPromptDialog : ComponentBase
{
    public const string FullBasePromptHint = "The first block starts with the base prompt, word for word.";

    public const string EmptyBasePromptHint = "The base prompt is empty, so this is the keyframe prompt alone."
        + " Fill the Base prompt tab to prefix it.";

    public const string ImagesHint = "Upload the start and end images with this prompt to your video generator.";

    /// <summary>
    /// Shown under the start column only when _start is null.
    /// </summary>
    public const string StartMissingText = "No start image yet. Pick one on the card.";
    /// <summary>
    /// EndImageMissingText returns this when there is no next keyframe number, and
    /// KeyframeImageDialog shows it too.
    /// </summary>
    public const string LastKeyframeEndText = "No end image: this is the last keyframe.";

    /// <summary>
    /// Filled by the element capture on the Keep button, which exists only while _isAskingToReplace
    /// is true, so it holds a usable element only after that render.
    /// </summary>
    ElementReference _keepButton;
    /// <summary>
    /// Set in OnParametersSet, together with the next two fields, so rendering never recomputes
    /// them.
    /// </summary>
    string _composed = "";
    string _endMissingText = "";
    bool _isBasePromptEmpty;
    bool _isWriting;
    /// <summary>
    /// The result of the last finished write. It is cleared at the start of each write, so it stays
    /// null while writing and after a failure.
    /// </summary>
    PromptFileResult? _written;
    string? _error;
    /// <summary>
    /// True while the user must choose Replace or Keep. It also disables the write button, so a
    /// second write cannot start over the question.
    /// </summary>
    bool _isAskingToReplace;
    /// <summary>
    /// Once the user has chosen Replace, later clicks on the write button overwrite without asking
    /// again, because Write passes this flag as the overwrite argument. Nothing shown here resets
    /// it.
    /// </summary>
    bool _isReplaceConfirmed;
    /// <summary>
    /// One-shot request for OnAfterRenderAsync to focus the Keep button after the render that first
    /// shows it.
    /// </summary>
    bool _focusKeep;

    /// <summary>
    /// Null when the keyframe has no image ID, the ID is not in MediaByID, or the item is marked
    /// missing; ImageOf decides this.
    /// </summary>
    MediaItem? _start;
    MediaItem? _end;

    [Inject] IErrorLogger Logger { get; set; } = default!;
    [Inject] IPromptFileWriter Writer { get; set; } = default!;

    /// <summary>
    /// Defaults to an empty map, so ImageOf finds nothing and returns null when the parent passes
    /// no media.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = default!;

    [Parameter, EditorRequired]
    public Keyframe Keyframe { get; set; } = default!;

    [Parameter, EditorRequired]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Without a delegate, neither the file reveal button nor the image reveal buttons are
    /// rendered.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    string DialogTitle => $"Keyframe {Keyframe.Sequence} prompt";
    string FileName => PromptFileNames.ForKeyframe(Keyframe.Sequence);

    // How the file is named in the prompts folder, as we show it to people.
    string WrittenName => @"prompts\" + FileName;

    /// <summary>
    /// Non-null when the keyframe prompt is null, empty or whitespace. It drives the button's
    /// disabled state and title, the reason span, and the early return in WriteFile.
    /// </summary>
    string? WriteDisabledReason => string.IsNullOrWhiteSpace(Keyframe.Prompt)
        ? "Write the prompt on the card first." : null;

    /// <summary>
    /// Joins the IDs of whichever explanation elements are currently rendered. With a reason and an
    /// error this gives "composed-write-reason composed-write-error". With neither it gives null,
    /// and Blazor then leaves the attribute out.
    /// </summary>
    string? WriteDescribedBy
    {
        get
        {
            var ids = WriteDisabledReason is null ? null : "composed-write-reason";
            return _error is null ? ids : ids is null ? "composed-write-error" : $"{ids} composed-write-error";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, one per source position. The body uses 5–46, the
        // footer 48–108 and ImageColumn 109–133, so Blazor's diff can match frames between
        // renders.
        RenderFragment body = content =>
        {
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "vp-composed-dialog");

            content.OpenComponent<CopyableBlock>(7);
            content.AddComponentParameter(8, "Title", DialogTitle);
            content.AddComponentParameter(9, "Text", _composed);
            content.CloseComponent();
            content.AddMarkupContent(10, "\n");

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "vp-composed-images");

            content.OpenElement(13, "section");
            content.AddAttribute(14, "class", "vp-composed-image");
            content.AddAttribute(15, "aria-labelledby", "composed-start-h");
            content.AddContent(16, ImageColumn("composed-start-h", "Start image", _start, "composed-start-reveal"));
            // ImageColumn renders only the heading when there is no image, so this note is the
            // column's only other content.
            if (_start is null)
            {
                content.OpenElement(17, "p");
                content.AddAttribute(18, "id", "composed-start-missing");
                content.AddAttribute(19, "class", "vp-hint");
                content.AddContent(20, StartMissingText);
                content.CloseElement();
            }
            content.CloseElement();
            content.AddMarkupContent(21, "\n");

            content.OpenElement(22, "section");
            content.AddAttribute(23, "class", "vp-composed-image");
            content.AddAttribute(24, "aria-labelledby", "composed-end-h");
            content.AddContent(25, ImageColumn("composed-end-h", "End image", _end, "composed-end-reveal"));
            // When _end is null, _endMissingText is never empty, because EndImageMissingText
            // returns null only for an image that is present and not missing.
            if (_end is null)
            {
                content.OpenElement(26, "p");
                content.AddAttribute(27, "id", "composed-end-missing");
                content.AddAttribute(28, "class", "vp-hint");
                content.AddContent(29, _endMissingText);
                content.CloseElement();
            }
            content.CloseElement();

            content.CloseElement();
            content.AddMarkupContent(30, "\n");

            content.OpenElement(31, "p");
            content.AddAttribute(32, "class", "vp-hint");
            content.AddContent(33, ImagesHint);
            content.CloseElement();

            // Uses the same whitespace test as WriteDisabledReason, so the empty state and the
            // disabled write button always appear together.
            if (string.IsNullOrWhiteSpace(Keyframe.Prompt))
            {
                RenderFragment emptyText = text => text.AddContent(38, "Write the prompt on the card first.");

                content.OpenComponent<EmptyState>(34);
                content.AddComponentParameter(35, "HeadingLevel", 3);
                content.AddComponentParameter(36, "Title", "No keyframe prompt yet");
                content.AddAttribute(37, "ChildContent", emptyText);
                content.CloseComponent();
            }
            else
            {
                content.OpenElement(39, "div");
                content.AddAttribute(40, "class", "vp-copyable-small");
                content.OpenComponent<CopyableBlock>(41);
                content.AddComponentParameter(42, "Title", "Keyframe prompt only");
                content.AddComponentParameter(43, "Text", Keyframe.Prompt);
                content.CloseComponent();
                content.CloseElement();
            }

            content.OpenElement(44, "p");
            content.AddAttribute(45, "class", "vp-hint");
            content.AddContent(46, _isBasePromptEmpty ? EmptyBasePromptHint : FullBasePromptHint);
            content.CloseElement();

            content.CloseElement();
        };

        RenderFragment footer = foot =>
        {
            foot.OpenElement(48, "div");
            foot.AddAttribute(49, "class", "vp-composed-foot");

            foot.OpenElement(50, "div");
            foot.AddAttribute(51, "class", "vp-composed-write");

            foot.OpenElement(52, "button");
            foot.AddAttribute(53, "type", "button");
            foot.AddAttribute(54, "id", "composed-write");
            foot.AddAttribute(55, "class", "vp-btn");
            foot.AddAttribute(56, "aria-describedby", WriteDescribedBy);
            // Disabled when there is no prompt, while a write is in flight, and while the replace
            // question is open.
            foot.AddAttribute(57, "disabled", WriteDisabledReason is not null || _isWriting || _isAskingToReplace);
            foot.AddAttribute(58, "title", WriteDisabledReason);
            // Write passes _isReplaceConfirmed as the overwrite argument, so the first attempt
            // never overwrites unless Replace was chosen earlier.
            foot.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Write));
            foot.AddContent(60, _isWriting ? "Writing…" : "Write to prompts folder");
            foot.CloseElement();

            if (WriteDisabledReason is not null)
            {
                foot.OpenElement(61, "span");
                foot.AddAttribute(62, "id", "composed-write-reason");
                foot.AddAttribute(63, "class", "vp-composed-write-reason");
                foot.AddContent(64, WriteDisabledReason);
                foot.CloseElement();
            }

            // The live region span is always rendered and only its content changes, so screen
            // readers announce each new status.
            foot.OpenElement(65, "span");
            foot.AddAttribute(66, "id", "composed-write-result");
            foot.AddAttribute(67, "class", "vp-composed-write-result");
            foot.AddAttribute(68, "role", "status");
            foot.AddAttribute(69, "aria-live", "polite");
            if (_isAskingToReplace)
            {
                foot.AddContent(70, "Prompt file already exists. Replace it?");
            }
            else if (_written is not null)
            {
                // The "Kept the existing" text appears after KeepExisting: the question is closed,
                // but _written still holds the result that was not written.
                foot.AddContent(71, _written.WasWritten ? "Written to " : "Kept the existing ");
                foot.OpenElement(72, "code");
                foot.AddContent(73, WrittenName);
                foot.CloseElement();
                if (OnReveal.HasDelegate)
                {
                    foot.OpenElement(74, "button");
                    foot.AddAttribute(75, "type", "button");
                    foot.AddAttribute(76, "id", "composed-reveal");
                    foot.AddAttribute(77, "class", "vp-btn vp-btn-tiny");
                    foot.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reveal));
                    foot.AddContent(79, "Reveal Folder");
                    foot.CloseElement();
                }
            }
            foot.CloseElement();

            // The Replace and Keep buttons exist only during the question; Replace forces an
            // overwrite and Keep just closes the question.
            if (_isAskingToReplace)
            {
                foot.OpenElement(80, "button");
                foot.AddAttribute(81, "type", "button");
                foot.AddAttribute(82, "id", "composed-replace");
                foot.AddAttribute(83, "class", "vp-btn vp-btn-tiny");
                foot.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Replace));
                foot.AddContent(85, "Replace");
                foot.CloseElement();
                foot.AddMarkupContent(86, "\n");

                foot.OpenElement(87, "button");
                foot.AddAttribute(88, "type", "button");
                foot.AddAttribute(89, "id", "composed-keep");
                foot.AddAttribute(90, "class", "vp-btn vp-btn-tiny");
                foot.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepExisting));
                // Keeps a reference to the Keep button so OnAfterRenderAsync can focus it.
                foot.AddElementReferenceCapture(92, element => _keepButton = element);
                foot.AddContent(93, "Keep existing");
                foot.CloseElement();
            }

            foot.CloseElement();
            foot.AddMarkupContent(94, "\n");

            foot.OpenElement(95, "div");
            foot.AddAttribute(96, "class", "vp-form-error-region");
            foot.AddAttribute(97, "role", "status");
            foot.AddAttribute(98, "aria-live", "polite");
            // The error paragraph's ID is what WriteDescribedBy adds to the write button when
            // _error is set.
            if (_error is not null)
            {
                foot.OpenElement(99, "p");
                foot.AddAttribute(100, "id", "composed-write-error");
                foot.AddAttribute(101, "class", "vp-form-error");
                foot.AddContent(102, _error);
                foot.CloseElement();
            }
            foot.CloseElement();

            foot.CloseElement();
            foot.AddMarkupContent(103, "\n");

            foot.OpenElement(104, "button");
            foot.AddAttribute(105, "type", "button");
            foot.AddAttribute(106, "class", "vp-btn");
            foot.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            foot.AddContent(108, "Close");
            foot.CloseElement();
        };

        // Footer uses sequence 47, just after the body's range, so its frame numbers do not clash
        // with the body's.
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", DialogTitle);
        builder.AddComponentParameter(2, "Size", ModalSize.Wide);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(4, "ChildContent", body);
        builder.AddAttribute(47, "Footer", footer);
        builder.CloseComponent();
    }

    /// <summary>
    /// Recomputes every derived field each time the parent passes parameters, so a changed
    /// keyframe, storyboard or media map is picked up before the next render.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A null end is treated as the last keyframe: no end image, and LastKeyframeEndText.
        var (_, end) = KeyframeNeighbours.Of(Storyboard, Keyframe);

        _start = ImageOf(Keyframe);
        _end = end is null ? null : ImageOf(end);
        // Example: the next keyframe is at position 4 and has no usable image, which gives "No end
        // image yet: keyframe 4 has no image." The ?? "" applies only when the end image is
        // present.
        _endMissingText = EndImageMissingText(end is null ? null : KeyframeNeighbours.PositionOf(Storyboard, end).Number, _end)
            ?? "";
        // Absent images pass null file names to the composer.
        _composed = KeyframePromptComposer.Compose(Storyboard, Keyframe, new KeyframeImageNames(FileNameOf(_start), FileNameOf(_end)));
        // Checks the base prompt after composition, so a base prompt that composes to nothing
        // counts as empty.
        _isBasePromptEmpty = BasePromptComposer.Compose(Storyboard.BasePrompt).Length == 0;
    }

    // Returns the missing-end-image note, or null if the image is here.
    public static string? EndImageMissingText(int? nextNumber, MediaItem? nextImage)
        => nextNumber is not { } number ? LastKeyframeEndText
            : nextImage?.IsMissing is false ? null
            : $"No end image yet: keyframe {number} has no image.";

    /// <summary>
    /// An item marked missing is treated exactly like no image, so the dialog never shows or names
    /// a missing file.
    /// </summary>
    MediaItem? ImageOf(Keyframe keyframe)
        => keyframe.ImageMediaItemID is { } id && MediaByID.TryGetValue(id, out var item) && !item.IsMissing
            ? item
            : null;

    /// <summary>
    /// Only the last path segment is shown and composed; for "media/a/b.png" this gives "b.png".
    /// </summary>
    static string? FileNameOf(MediaItem? item) => item is null ? null : System.IO.Path.GetFileName(item.RelativePath);

    /// <summary>
    /// Each call's fragment is added as content, so the two columns can reuse the same 109–133
    /// sequence numbers.
    /// </summary>
    RenderFragment ImageColumn(string headingID, string label, MediaItem? image, string revealID) => column =>
    {
        column.AddMarkupContent(109, "\n");
        column.OpenElement(110, "div");
        column.AddAttribute(111, "class", "vp-composed-image-head");

        column.OpenElement(112, "h3");
        column.AddAttribute(113, "id", headingID);
        column.AddAttribute(114, "class", "vp-composed-image-title");
        column.AddContent(115, label);
        column.CloseElement();

        // The file name and the reveal button appear only with an image, and the thumbnail below
        // follows the same test.
        if (image is { } named)
        {
            column.AddMarkupContent(116, "<span class=\"vp-composed-image-sep\" aria-hidden=\"true\">&middot;</span>\n");
            column.OpenElement(117, "span");
            column.AddAttribute(118, "class", "vp-composed-image-name");
            column.AddAttribute(119, "title", FileNameOf(named));
            column.AddContent(120, FileNameOf(named));
            column.CloseElement();

            if (OnReveal.HasDelegate)
            {
                column.OpenElement(121, "button");
                column.AddAttribute(122, "type", "button");
                column.AddAttribute(123, "id", revealID);
                column.AddAttribute(124, "class", "vp-btn vp-btn-tiny");
                column.AddAttribute(125, "aria-label", $"Reveal {label.ToLowerInvariant()} {FileNameOf(named)}");
                // The lambda captures this column's item, so each column reveals its own file.
                column.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealImage(named)));
                column.AddContent(127, "Reveal");
                column.CloseElement();
            }
        }

        column.CloseElement();

        if (image is not null)
        {
            column.OpenElement(128, "div");
            column.AddAttribute(129, "class", "vp-composed-image-thumb");
            column.OpenComponent<MediaThumb>(130);
            column.AddComponentParameter(131, "RelativePath", image.RelativePath);
            column.AddComponentParameter(132, "Kind", image.Kind);
            column.AddComponentParameter(133, "AspectRatio", "16 / 9");
            column.CloseComponent();
            column.CloseElement();
        }
    };

    // Reveals an image's file. Surfaces a failure instead of swallowing it.
    async Task RevealImage(MediaItem image)
    {
        // A reveal failure only sets _error; no log is written here, unlike a write failure.
        try
        {
            await OnReveal.InvokeAsync(image.RelativePath);
        }
        catch (Exception ex)
        {
            _error = $"Could not open the folder: {ex.Message}";
        }
    }

    Task Write() => WriteFile(_isReplaceConfirmed);

    /// <summary>
    /// The question is closed before writing, and the confirmation is kept so later writes also
    /// overwrite.
    /// </summary>
    Task Replace()
    {
        _isAskingToReplace = false;
        _isReplaceConfirmed = true;
        return WriteFile(overwrite: true);
    }

    /// <summary>
    /// _written is left as it is, so the status switches to the "Kept the existing" text.
    /// </summary>
    void KeepExisting() => _isAskingToReplace = false;

    async Task WriteFile(bool overwrite)
    {
        // Guards callers that bypass the disabled button, such as Replace.
        if (WriteDisabledReason is not null) return;

        // Clears the previous error and result before awaiting, so the status region is empty and
        // the button shows "Writing…" during the write.
        _isWriting = true;
        _error = null;
        _written = null;

        try
        {
            var result = await Writer.Write(Storyboard._id, FileName, _composed, overwrite);
            _written = result;
            // Asks only when the file existed and nothing was written; an overwrite or a new file
            // goes straight to the "Written to" status.
            _isAskingToReplace = result.AlreadyExists && !result.WasWritten;
            _focusKeep = _isAskingToReplace;
        }
        catch (Exception ex)
        {
            // Log it, so we are diagnosing from the log and not this dialog.
            Logger.AddToErrorLog(ex, "Could not write a keyframe prompt file.", LogMetaData.None);
            _error = $"Could not write the file: {ex.Message}";
        }
        finally
        {
            // Always re-enables the button, even when the write throws.
            _isWriting = false;
        }
    }

    /// <summary>
    /// Runs after every render but acts only once per question, and only while it is still open;
    /// _keepButton is captured by this point.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusKeep || !_isAskingToReplace) return;
        _focusKeep = false;
        await Forms.ElementFocus.TryFocus(_keepButton);
    }

    async Task Reveal()
    {
        // Without a finished write there is no path to reveal.
        if (_written is null) return;

        try
        {
            await OnReveal.InvokeAsync(_written.RelativePath);
        }
        catch (Exception ex)
        {
            _error = $"Could not open the folder: {ex.Message}";
        }
    }
}
