using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The editor for one scene's <c>clip-prompt</c>, in its own dialog rather than a panel on the
/// scene editor. Everything here reads and reacts to that one scene's <see cref="ClipGroup"/>:
/// the clip's own duration lives in that group's <c>TotalSeconds</c>, not in the host.
///
/// <para>One dialog, one scene. <see cref="Clip"/> arrives as a value and, at a parameter change,
/// is committed into the form once for that scene — and only for that scene, so a storyboard edit
/// elsewhere on the sheet can't rewrite a field the author is typing, and opening the dialog on
/// another scene fills the inputs from that scene's saved prompt.</para>
/// </summary>
public class ClipPromptDialog : ComponentBase
{
    [Inject] private IErrorLogger Logger { get; set; }

    /// <summary>
    /// Writes a composed file into the storyboard's <c>prompts</c> folder and says whether it
    /// wrote or kept one already there.
    /// </summary>
    [Inject] private IPromptFileWriter Writer { get; set; }

    /// <summary>
    /// The storyboard the prompt belongs to — its <c>BasePrompt</c> goes into the composed
    /// output, and its id is where the file is written.
    /// </summary>
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; }

    /// <summary>
    /// The one scene's group — its keyframes drive the summary and the default duration, and its
    /// scene number names the file.
    /// </summary>
    [Parameter, EditorRequired] public ClipGroup Clip { get; set; }

    /// <summary>Called with the model the inputs describe, to persist.</summary>
    [Parameter, EditorRequired] public EventCallback<ClipPrompt> OnSave { get; set; }

    /// <summary>Called when the dialog is dismissed.</summary>
    [Parameter, EditorRequired] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Called with the saved file's path relative to the project, to open its folder in the
    /// system's file explorer. Optional — without it there's no button, since a browser can't
    /// reach the file it wrote.
    /// </summary>
    [Parameter] public EventCallback<string> OnReveal { get; set; }

    /// <summary>The dialog's "Clip prompt for scene N" title.</summary>
    private string DialogTitle => $"Clip prompt for scene {Clip.SceneNumber}";

    /// <summary>The composed textarea's "Scene N clip prompt" label — who it belongs to.</summary>
    private string ComposedTitle => $"Scene {Clip.SceneNumber} clip prompt";

    /// <summary>The one-line clips summary, including the over-limit warning when applicable.</summary>
    private string ClipSummary => $"{Clip.Keyframes.Count} {(Clip.Keyframes.Count == 1 ? "keyframe" : "keyframes")}, {Seconds.Format(Clip.TotalSeconds)}." + (Clip.IsOverLimit ? " Over Runway's ten-second limit; split the scene." : "");

    /// <summary>The file this scene's prompt is written to, and so what the success line names.</summary>
    private string FileName => PromptFileNames.ForClip(Clip.SceneNumber);

    /// <summary>
    /// <see cref="FileName"/> as the relative path shown once it's written: the file is in the
    /// storyboard's <c>prompts</c> folder.
    /// </summary>
    private string WrittenName => "prompts\\" + FileName;

    private string _motion = "";
    private string _cameraMovement = "";
    private string _transition = "";
    private string _durationText = "";
    private string _notes = "";
    private string _saveResult = "";
    /// <summary>
    /// The storyboard and scene the inputs were last filled from, compared in OnParametersSet.
    /// </summary>
    private Guid _boundForStoryboard;
    private int _boundForScene;
    /// <summary>
    /// The id of the prompt being edited, carried into every Draft.
    /// </summary>
    private Guid _clipPromptID;
    private bool _isSaving;
    private bool _isComposeOpen;
    private bool _isWriting;
    private PromptFileResult _written;
    private string _error;
    private bool _isAskingToReplace;
    /// <summary>
    /// Set by Replace; cleared when the dialog moves to another storyboard or scene.
    /// </summary>
    private bool _isReplaceConfirmed;
    private ElementReference _keepButton;
    /// <summary>
    /// A one-shot request to focus Keep existing after the next render.
    /// </summary>
    private bool _focusKeep;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", DialogTitle);
        builder.AddComponentParameter(2, "Size", ModalSize.Wide);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildBody);
        // Sequence numbers are fixed per call site; the footer's numbers sit above the range the
        // body builders use.
        builder.AddComponentParameter(169, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    /// <summary>The fields, the save and compose actions, the composed prompt and the error region.</summary>
    private void BuildBody(RenderTreeBuilder body)
    {
        body.OpenElement(5, "div");
        body.AddAttribute(6, "class", "vp-clip-dialog");

        body.OpenElement(7, "p");
        body.AddAttribute(8, "class", "vp-hint");
        body.AddContent(9, ClipSummary);
        body.CloseElement();
        body.AddMarkupContent(10, "\n");

        // Motion
        body.OpenElement(11, "div");
        body.AddAttribute(12, "class", "vp-field");
        body.AddMarkupContent(13, "<label for=\"clip-motion\">Motion</label>\n");
        body.OpenElement(14, "textarea");
        body.AddAttribute(15, "id", "clip-motion");
        body.AddAttribute(16, "class", "vp-input vp-textarea");
        body.AddAttribute(17, "rows", "3");
        body.AddAttribute(18, "aria-describedby", "clip-motion-hint");
        body.AddAttribute(19, "value", BindConverter.FormatValue(_motion));
        body.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => _motion = value, _motion));
        // Marks the value attribute as the one oninput updates, the same pattern @bind produces,
        // so a re-render doesn't fight the text being typed.
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.AddMarkupContent(21, "\n");
        body.AddMarkupContent(22, "<p id=\"clip-motion-hint\" class=\"vp-hint\">What moves in the clip, and how.</p>");
        body.CloseElement();
        body.AddMarkupContent(23, "\n");

        // Camera movement and transition
        body.OpenElement(24, "div");
        body.AddAttribute(25, "class", "vp-field-row");

        body.OpenElement(26, "div");
        body.AddAttribute(27, "class", "vp-field");
        body.AddMarkupContent(28, "<label for=\"clip-camera\">Camera movement</label>\n");
        body.OpenElement(29, "input");
        body.AddAttribute(30, "id", "clip-camera");
        body.AddAttribute(31, "class", "vp-input");
        body.AddAttribute(32, "type", "text");
        body.AddAttribute(33, "autocomplete", "off");
        body.AddAttribute(34, "list", "clip-camera-list");
        body.AddAttribute(35, "value", BindConverter.FormatValue(_cameraMovement));
        body.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => _cameraMovement = value, _cameraMovement));
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.AddMarkupContent(37, "\n");
        body.OpenElement(38, "datalist");
        body.AddAttribute(39, "id", "clip-camera-list");
        foreach (string movement in CameraSuggestions.Movements)
        {
            body.OpenElement(40, "option");
            body.AddAttribute(41, "value", movement);
            body.CloseElement();
        }
        body.CloseElement();
        body.CloseElement();
        body.AddMarkupContent(42, "\n");

        body.OpenElement(43, "div");
        body.AddAttribute(44, "class", "vp-field");
        body.AddMarkupContent(45, "<label for=\"clip-transition\">Transition</label>\n");
        body.OpenElement(46, "input");
        body.AddAttribute(47, "id", "clip-transition");
        body.AddAttribute(48, "class", "vp-input");
        body.AddAttribute(49, "type", "text");
        body.AddAttribute(50, "autocomplete", "off");
        body.AddAttribute(51, "placeholder", "Such as a hard cut or a slow fade");
        body.AddAttribute(52, "value", BindConverter.FormatValue(_transition));
        body.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this, value => _transition = value, _transition));
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.CloseElement();

        body.CloseElement();
        body.AddMarkupContent(54, "\n");

        // Duration
        body.OpenElement(55, "div");
        body.AddAttribute(56, "class", "vp-field-row");
        body.OpenElement(57, "div");
        body.AddAttribute(58, "class", "vp-field");
        body.AddMarkupContent(59, "<label for=\"clip-duration\">Duration in seconds</label>\n");
        body.OpenElement(60, "input");
        body.AddAttribute(61, "id", "clip-duration");
        body.AddAttribute(62, "class", "vp-input");
        body.AddAttribute(63, "type", "number");
        body.AddAttribute(64, "step", "0.5");
        body.AddAttribute(65, "min", "0.5");
        body.AddAttribute(66, "max", "60");
        body.AddAttribute(67, "inputmode", "decimal");
        body.AddAttribute(68, "aria-describedby", "clip-duration-hint");
        // Invariant culture on both sides, since a number input's value always uses a dot whatever
        // the user's locale.
        body.AddAttribute(69, "value", BindConverter.FormatValue(_durationText, CultureInfo.InvariantCulture));
        body.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, value => _durationText = value, _durationText, CultureInfo.InvariantCulture));
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.AddMarkupContent(71, "\n");
        body.OpenElement(72, "p");
        body.AddAttribute(73, "id", "clip-duration-hint");
        body.AddAttribute(74, "class", "vp-hint");
        body.AddContent(75, "Starts at the clip's own ");
        body.AddContent(76, Seconds.Format(Clip.TotalSeconds));
        body.AddContent(77, "; left there, it follows the keyframes.");
        body.CloseElement();
        body.CloseElement();
        body.CloseElement();
        body.AddMarkupContent(78, "\n");

        // Notes
        body.OpenElement(79, "div");
        body.AddAttribute(80, "class", "vp-field");
        body.AddMarkupContent(81, "<label for=\"clip-notes\">Notes</label>\n");
        body.OpenElement(82, "textarea");
        body.AddAttribute(83, "id", "clip-notes");
        body.AddAttribute(84, "class", "vp-input vp-textarea");
        body.AddAttribute(85, "rows", "2");
        body.AddAttribute(86, "value", BindConverter.FormatValue(_notes));
        body.AddAttribute(87, "oninput", EventCallback.Factory.CreateBinder(this, value => _notes = value, _notes));
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.CloseElement();
        body.AddMarkupContent(88, "\n");

        // Save and compose
        body.OpenElement(89, "div");
        body.AddAttribute(90, "class", "vp-clip-dialog-actions");
        body.OpenElement(91, "button");
        body.AddAttribute(92, "type", "button");
        body.AddAttribute(93, "id", "clip-save");
        body.AddAttribute(94, "class", "vp-btn vp-btn-primary");
        body.AddAttribute(95, "disabled", _isSaving);
        body.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        body.AddContent(97, _isSaving ? "Saving…" : "Save");
        body.CloseElement();
        body.AddMarkupContent(98, "\n");
        body.OpenElement(99, "button");
        body.AddAttribute(100, "type", "button");
        body.AddAttribute(101, "id", "clip-compose");
        body.AddAttribute(102, "class", "vp-btn");
        body.AddAttribute(103, "aria-expanded", _isComposeOpen ? "true" : "false");
        body.AddAttribute(104, "aria-controls", "clip-composed");
        body.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCompose));
        body.AddContent(106, "Compose");
        body.CloseElement();
        body.AddMarkupContent(107, "\n");
        body.OpenElement(108, "span");
        body.AddAttribute(109, "id", "clip-save-result");
        body.AddAttribute(110, "class", "vp-composed-write-result");
        body.AddAttribute(111, "role", "status");
        body.AddAttribute(112, "aria-live", "polite");
        body.AddContent(113, _saveResult);
        body.CloseElement();
        body.CloseElement();

        // Composed is only computed while the disclosure is open.
        if (_isComposeOpen)
            BuildComposed(body);

        // Errors
        body.OpenElement(161, "div");
        body.AddAttribute(162, "class", "vp-form-error-region");
        body.AddAttribute(163, "role", "status");
        body.AddAttribute(164, "aria-live", "polite");
        // The region is rendered even when empty, so the live region exists before a message lands
        // in it and the message gets announced.
        if (_error != null)
        {
            body.OpenElement(165, "p");
            body.AddAttribute(166, "id", "clip-write-error");
            body.AddAttribute(167, "class", "vp-form-error");
            body.AddContent(168, _error);
            body.CloseElement();
        }
        body.CloseElement();

        body.CloseElement();
    }

    /// <summary>The composed prompt, its write control, and the replace-or-keep choice.</summary>
    private void BuildComposed(RenderTreeBuilder body)
    {
        body.OpenElement(114, "div");
        body.AddAttribute(115, "id", "clip-composed");
        body.AddAttribute(116, "class", "vp-composed-dialog");

        body.OpenComponent<CopyableBlock>(117);
        body.AddComponentParameter(118, "Title", ComposedTitle);
        body.AddComponentParameter(119, "Text", Composed);
        body.CloseComponent();
        body.AddMarkupContent(120, "\n");

        body.OpenElement(121, "div");
        body.AddAttribute(122, "class", "vp-composed-write");

        body.OpenElement(123, "button");
        body.AddAttribute(124, "type", "button");
        body.AddAttribute(125, "id", "clip-write");
        body.AddAttribute(126, "class", "vp-btn");
        // A null value leaves the attribute off entirely, so the button points at the error only
        // while one is shown.
        body.AddAttribute(127, "aria-describedby", _error == null ? null : "clip-write-error");
        // While the replace question is open, Write stays disabled, so the question has to be
        // answered with Replace or Keep existing first.
        body.AddAttribute(128, "disabled", _isWriting || _isAskingToReplace);
        body.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Write));
        body.AddContent(130, _isWriting ? "Writing…" : "Write to prompts folder");
        body.CloseElement();
        body.AddMarkupContent(131, "\n");

        body.OpenElement(132, "span");
        body.AddAttribute(133, "id", "clip-write-result");
        body.AddAttribute(134, "class", "vp-composed-write-result");
        body.AddAttribute(135, "role", "status");
        body.AddAttribute(136, "aria-live", "polite");
        // The question takes the place of the result line. Otherwise the result line names the
        // file as written or kept.
        if (_isAskingToReplace)
        {
            body.AddContent(137, "Prompt file already exists. Replace it?");
        }
        else if (_written != null)
        {
            body.AddContent(138, _written.WasWritten ? "Written to " : "Kept the existing ");
            body.OpenElement(139, "code");
            body.AddContent(140, WrittenName);
            body.CloseElement();

            // Without a host handler there is no button, since the browser can't open the folder
            // itself.
            if (OnReveal.HasDelegate)
            {
                body.OpenElement(141, "button");
                body.AddAttribute(142, "type", "button");
                body.AddAttribute(143, "id", "clip-reveal");
                body.AddAttribute(144, "class", "vp-btn vp-btn-tiny");
                body.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reveal));
                body.AddContent(146, "Reveal Folder");
                body.CloseElement();
            }
        }
        body.CloseElement();

        if (_isAskingToReplace)
        {
            body.OpenElement(147, "button");
            body.AddAttribute(148, "type", "button");
            body.AddAttribute(149, "id", "clip-replace");
            body.AddAttribute(150, "class", "vp-btn vp-btn-tiny");
            body.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Replace));
            body.AddContent(152, "Replace");
            body.CloseElement();
            body.AddMarkupContent(153, "\n");
            body.OpenElement(154, "button");
            body.AddAttribute(155, "type", "button");
            body.AddAttribute(156, "id", "clip-keep");
            body.AddAttribute(157, "class", "vp-btn vp-btn-tiny");
            body.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepExisting));
            // Captured here for OnAfterRenderAsync to focus.
            body.AddElementReferenceCapture(159, reference => _keepButton = reference);
            body.AddContent(160, "Keep existing");
            body.CloseElement();
        }

        body.CloseElement();
        body.CloseElement();
    }

    /// <summary>The footer's close button.</summary>
    private void BuildFooter(RenderTreeBuilder footer)
    {
        footer.OpenElement(170, "button");
        footer.AddAttribute(171, "type", "button");
        footer.AddAttribute(172, "class", "vp-btn");
        footer.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        footer.AddContent(174, "Close");
        footer.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Refill the form only when the dialog moves to another storyboard or scene. A new Clip
        // value for the same scene, such as after an edit elsewhere on the sheet, keeps whatever
        // the author has typed.
        if (_boundForStoryboard == Storyboard._id && _boundForScene == Clip.SceneNumber)
            return;

        _boundForStoryboard = Storyboard._id;
        _boundForScene = Clip.SceneNumber;
        // The other scene's file was never offered for replacing, and the last outcomes were not
        // its own.
        _isReplaceConfirmed = _isAskingToReplace = false;
        _written = null;
        _error = null;
        _saveResult = "";

        ClipPrompt existing = ClipPromptComposer.For(Storyboard, Clip.SceneNumber);

        // A scene with no saved prompt gets a fresh id once per binding, so repeated saves from
        // this dialog reuse one id instead of adding a new prompt each time.
        _clipPromptID = existing?._id ?? Guid.NewGuid();
        _motion = existing?.Motion ?? "";
        _cameraMovement = existing?.CameraMovement ?? "";
        _transition = existing?.Transition ?? "";
        _notes = existing?.Notes ?? "";
        // A saved positive duration wins; a null, zero or negative one falls back to the clip's
        // own total. A saved 4.5 shows "4.5"; with none and a total of 6, it shows "6".
        _durationText = FormatSeconds(existing?.DurationSeconds > 0 ? (double)existing.DurationSeconds : Clip.TotalSeconds);
    }

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros: 6 gives "6", 3.333 gives "3.33".
    /// Invariant culture always writes a dot, which the number input and TypedDuration both expect.
    /// </summary>
    private static string FormatSeconds(double seconds) =>
        seconds.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The typed duration rounded to the half, or <c>null</c> when it's blank, unparseable, not
    /// positive, or rounds to the same half as the clip's own <see cref="ClipGroup.TotalSeconds"/> —
    /// left there, the duration follows the keyframes.
    /// </summary>
    private double? TypedDuration()
    {
        if (!double.TryParse(_durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ||
            seconds <= 0.0)
            return null;

        double rounded = Seconds.RoundToHalf(seconds);

        // A duration on the same half as the clip's total is stored as null, so the prompt keeps
        // following the keyframes when they change later. With a total of 6, typing "6" stores
        // null and "6.5" stores 6.5; with a total of 6.2, the "6.2" filled in stores null. The
        // tolerance absorbs floating-point noise in the comparison.
        return Math.Abs(rounded - Seconds.RoundToHalf(Clip.TotalSeconds)) < 1e-9 ? null : rounded;
    }

    /// <summary>The clip prompt the inputs currently describe, trimmed.</summary>
    private ClipPrompt Draft() => new ClipPrompt
    {
        _id = _clipPromptID,
        SceneNumber = Clip.SceneNumber,
        Motion = _motion.Trim(),
        CameraMovement = _cameraMovement.Trim(),
        Transition = _transition.Trim(),
        DurationSeconds = TypedDuration(),
        Notes = _notes.Trim()
    };

    /// <summary>
    /// The composed textarea — the storyboard's base prompt and this scene's group rendered
    /// through <see cref="ClipPromptComposer"/>, exactly what the file and the copy carry.
    /// Recomputed on each access, so the textarea tracks the inputs.
    /// </summary>
    private string Composed => ClipPromptComposer.Compose(
        new Storyboard { BasePrompt = Storyboard.BasePrompt, ClipPrompts = [Draft()] }, Clip);

    /// <summary>
    /// Hands the model the inputs describe to the host to persist, and reports the outcome.
    /// The host decides what a successful save closes.
    /// </summary>
    private async Task Save()
    {
        // Disables Save for the await so a second click can't start another save; the finally
        // re-enables it even when the host throws.
        _isSaving = true;
        // Cleared first so the status region announces the new outcome rather than keeping the
        // previous one.
        _saveResult = "";

        try
        {
            await OnSave.InvokeAsync(Draft());

            _saveResult = "Clip prompt saved.";
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not save a clip prompt.");

            // A save failure goes to the status span beside Save, not to the error region under
            // the composed block.
            _saveResult = "Could not save the clip prompt: " + ex.Message;
        }
        finally
        {
            _isSaving = false;
        }
    }

    /// <summary>Toggles the disclosure showing the composed clip prompt and the write control.</summary>
    private void ToggleCompose() => _isComposeOpen = !_isComposeOpen;

    /// <summary>
    /// Writes the composed clip prompt into the storyboard's <c>prompts</c> folder; offers Replace
    /// before overwriting unless a replace was already confirmed.
    /// </summary>
    private Task Write() => WriteFile(_isReplaceConfirmed);

    /// <summary>Confirms the overwrite and writes again, replacing the file already there.</summary>
    private Task Replace()
    {
        _isAskingToReplace = false;
        // Once confirmed it stays set for this scene, so later Write clicks overwrite without
        // asking again.
        _isReplaceConfirmed = true;

        return WriteFile(overwrite: true);
    }

    /// <summary>Declines to overwrite — the file already there is kept, and the choice hidden.</summary>
    private void KeepExisting() => _isAskingToReplace = false;

    private async Task WriteFile(bool overwrite)
    {
        // Disables Write for the await; the finally re-enables it on failure too.
        _isWriting = true;
        // Clears the last error and result so neither sits beside the new attempt.
        _error = null;
        _written = null;

        try
        {
            // Composed is rebuilt from the inputs at this moment, so the file carries unsaved
            // edits too and can differ from the last saved prompt.
            _written = await Writer.Write(
                Storyboard._id, FileName, Composed, overwrite);

            // A file already there that wasn't written over asks whether to replace it.
            _isAskingToReplace = _written.AlreadyExists && !_written.WasWritten;
            // The Keep button only exists after the next render, so focus is requested here and
            // moved in OnAfterRenderAsync.
            _focusKeep = _isAskingToReplace;
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, "Could not write a clip prompt file.");

            _error = "Could not write the file: " + ex.Message;
        }
        finally
        {
            _isWriting = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both flags must still hold: the focus is moved only once per question, and not at all if
        // the choice was already answered.
        if (!_focusKeep || !_isAskingToReplace) return;

        // Cleared before the await so a render during the focus call doesn't try again.
        _focusKeep = false;

        await ElementFocus.TryFocus(_keepButton);
    }

    /// <summary>Reveals the written file's folder in the system's file explorer.</summary>
    private async Task Reveal()
    {
        if (_written == null) return;

        try
        {
            // The path comes from the writer's result, not from WrittenName, which is display text
            // only.
            await OnReveal.InvokeAsync(_written.RelativePath);
        }
        catch (Exception ex)
        {
            // Shares the error region with write failures; the next write clears it.
            _error = "Could not open the folder: " + ex.Message;
        }
    }
}
