/*
 * Renders a button that sends the current prompt text, for one storyboard and file name, to the
 * prompt file writer and reports the outcome in a live status region. A write without confirmation
 * never overwrites. When the writer reports that the file exists and nothing was written, the row
 * asks with Replace and Keep existing buttons and focuses Keep existing after render. Choosing
 * Replace writes with overwrite and is remembered, so later writes of the same file overwrite
 * without asking until the file name or storyboard changes. A written or kept result can offer a
 * reveal button that hands the writer's relative path to the parent.
 */
using TELTATRO.Common.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

// A Write button that saves the prompt text to the prompts folder.
//
// An existing file is not replaced without asking: the user chooses Replace or Keep
// existing. Failures go to the error log and to the page.
public class PromptWriteRow : ComponentBase
{
    [Inject] private VideoProducerScript Script { get; set; } = default!;
    [Inject] private IErrorLogger Logger { get; set; } = default!;
    [Inject] private IPromptFileWriter Writer { get; set; } = default!;

    [Parameter, EditorRequired] public string IDPrefix { get; set; } = "";
    [Parameter, EditorRequired] public string FileName { get; set; } = "";
    /// <summary>
    /// Called only at write time, so the text saved is the current one and not the text from the
    /// last render.
    /// </summary>
    [Parameter, EditorRequired] public Func<string> Text { get; set; } = () => "";
    [Parameter, EditorRequired] public Guid StoryboardID { get; set; }
    /// <summary>
    /// When set, this disables the button, shows the reason beside it and blocks every write.
    /// </summary>
    [Parameter] public string? DisabledReason { get; set; }

    [Parameter] public EventCallback<string> OnReveal { get; set; }

    /// <summary>
    /// Holds a reference only while the replace choice is rendered. It is used to move focus there.
    /// </summary>
    private ElementReference _keepButton;
    private bool _isWriting;
    private PromptFileResult? _written;
    private string? _error;
    private bool _isAskingToReplace;
    /// <summary>
    /// Set once the user picks Replace. It makes every later Write overwrite until OnParametersSet
    /// sees another file.
    /// </summary>
    private bool _isReplaceConfirmed;
    /// <summary>
    /// One-shot request for OnAfterRenderAsync to focus Keep existing once the choice appears.
    /// </summary>
    private bool _focusKeep;
    /// <summary>
    /// The file and storyboard the current status belongs to. It starts with a null name, so the
    /// first parameters differ from it and run the reset.
    /// </summary>
    private (string FileName, Guid StoryboardID) _shownFile;

    /// <summary>
    /// Used for display only, e.g. prompts\shot1.txt. Reveal uses the writer's own RelativePath
    /// instead.
    /// </summary>
    private string WrittenName => "prompts\\" + FileName;

    /// <summary>
    /// Lists, space-separated, only the reason and error ids that are currently rendered, so
    /// aria-describedby never names an absent element. Null drops the attribute.
    /// </summary>
    private string? DescribedBy
    {
        get
        {
            if (DisabledReason is not null && _error is not null)
                return $"{IDPrefix}-reason {IDPrefix}-error";
            if (DisabledReason is not null)
                return $"{IDPrefix}-reason";
            if (_error is not null)
                return $"{IDPrefix}-error";
            return null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-prompt-write");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-composed-write");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "id", IDPrefix);
        builder.AddAttribute(7, "class", "vp-btn");
        builder.AddAttribute(8, "aria-describedby", DescribedBy);
        // Also disabled while writing and while the replace question is open, so that only the two
        // choice buttons can move things on.
        builder.AddAttribute(9, "disabled", DisabledReason is not null || _isWriting || _isAskingToReplace);
        builder.AddAttribute(10, "title", DisabledReason);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Write));
        builder.AddContent(12, _isWriting ? "Writing…" : "Write to prompts folder");
        builder.CloseElement();

        if (DisabledReason is not null)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "id", IDPrefix + "-reason");
            builder.AddAttribute(15, "class", "vp-composed-write-reason");
            builder.AddContent(16, DisabledReason);
            builder.CloseElement();
        }

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "id", IDPrefix + "-result");
        builder.AddAttribute(19, "class", "vp-composed-write-result");
        builder.AddAttribute(20, "role", "status");
        builder.AddAttribute(21, "aria-live", "polite");
        if (_isAskingToReplace)
        {
            builder.AddContent(22, "Prompt file already exists. Replace it?");
        }
        else if (_written is not null)
        {
            // After Keep existing, the unwritten result remains, so the status reads "Kept the
            // existing".
            builder.AddContent(23, _written.WasWritten ? "Written to " : "Kept the existing ");
            builder.OpenElement(24, "code");
            builder.AddContent(25, WrittenName);
            builder.CloseElement();

            if (OnReveal.HasDelegate)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "id", IDPrefix + "-reveal");
                builder.AddAttribute(29, "class", "vp-btn vp-btn-tiny");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reveal));
                builder.AddContent(31, "Reveal Folder");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        if (_isAskingToReplace)
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "vp-composed-replace-choice");

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "id", IDPrefix + "-replace");
            builder.AddAttribute(37, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Replace));
            builder.AddContent(39, "Replace");
            builder.CloseElement();

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "id", IDPrefix + "-keep");
            builder.AddAttribute(44, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepExisting));
            // Captures the element so OnAfterRenderAsync can focus it.
            builder.AddElementReferenceCapture(46, reference => _keepButton = reference);
            builder.AddContent(47, "Keep existing");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "vp-form-error-region");
        builder.AddAttribute(51, "role", "status");
        builder.AddAttribute(52, "aria-live", "polite");
        if (_error is not null)
        {
            builder.OpenElement(53, "p");
            builder.AddAttribute(54, "id", IDPrefix + "-error");
            builder.AddAttribute(55, "class", "vp-form-error");
            builder.AddContent(56, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A row given another file starts fresh: no status, and it asks again before replacing.
    /// </summary>
    protected override void OnParametersSet()
    {
        // For the same file and storyboard, keep the status, so parent re-renders don't clear it.
        if (_shownFile == (FileName, StoryboardID)) return;
        _shownFile = (FileName, StoryboardID);
        _written = null;
        _error = null;
        _isAskingToReplace = false;
        _isReplaceConfirmed = false;
    }

    /// <summary>
    /// Overwrites only once Replace has been chosen for this file.
    /// </summary>
    private Task Write() => WriteFile(_isReplaceConfirmed);

    private Task Replace()
    {
        _isAskingToReplace = false;
        _isReplaceConfirmed = true;
        return WriteFile(overwrite: true);
    }

    private void KeepExisting()
    {
        // Leaves _written as the writer returned it, so the status reports the kept file. The
        // replace flag stays off, so the next Write asks again.
        _isAskingToReplace = false;
    }

    private async Task WriteFile(bool overwrite)
    {
        // Checked here, so that neither Write nor Replace writes while a reason is set.
        if (DisabledReason is not null) return;

        _isWriting = true;
        _error = null;
        // Cleared before the call, so a failure shows only the error and not the previous result.
        _written = null;
        try
        {
            _written = await Writer.Write(StoryboardID, FileName, Text(), overwrite);
            // Asks only when the file existed and nothing was written. A new file or a successful
            // overwrite leaves the question closed.
            _isAskingToReplace = _written.AlreadyExists && !_written.WasWritten;
            _focusKeep = _isAskingToReplace;
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, $"Could not write the prompt file {FileName}.");
            _error = "Could not write the file: " + exception.Message;
        }
        finally
        {
            // Re-enables the button whether the write succeeded or threw.
            _isWriting = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only when focus was requested and the choice is still shown. The flag is cleared
        // before awaiting, so focus is requested once per question.
        if (!_focusKeep || !_isAskingToReplace)
            return;

        _focusKeep = false;
        await ElementFocus.TryFocus(_keepButton);
    }

    private async Task Reveal()
    {
        // Nothing can be revealed without a write or keep result.
        if (_written is null) return;

        _error = null;
        try
        {
            await OnReveal.InvokeAsync(_written.RelativePath);
        }
        catch (Exception exception)
        {
            // Failures in the parent's reveal handler become a page message here; they are not
            // logged.
            _error = RevealNotShownException.Describe(exception);
        }
    }
}
