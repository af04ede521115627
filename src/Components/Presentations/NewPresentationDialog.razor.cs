using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

/// <summary>
/// The dialog that creates a presentation. Prospect and purpose travel with the folders through
/// <see cref="NewPresentationRequest"/>. When the host offers project folders, the planning files get a
/// project folder of their own, committed to git, and the video, sound and image files get a media folder.
/// </summary>
public class NewPresentationDialog : ComponentBase
{
    [Inject] private IServiceProvider Provider { get; set; } = null!;

    [Parameter, EditorRequired]
    public EventCallback<NewPresentationRequest> OnCreate { get; set; }

    [Parameter, EditorRequired]
    public EventCallback OnCancel { get; set; }

    /// <summary>True while the presentation is being created; the buttons and fields are disabled meanwhile.</summary>
    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>A refusal reported from outside the dialog; each new text replaces the dialog's own error.</summary>
    [Parameter]
    public string ErrorText { get; set; }

    /// <summary>
    /// The parent folder the media folder suggestion is built from, and where the folder picker starts;
    /// null means nothing to suggest.
    /// </summary>
    [Parameter]
    public string SuggestedParent { get; set; }

    /// <summary>
    /// The most recent project folder, which the project folder suggestion is built from; null means
    /// nothing to suggest.
    /// </summary>
    [Parameter]
    public string RecentProjectFolder { get; set; }

    // Whether the host offers project folders; only then is the project folder field shown.
    private bool _hasProjectFolders;

    /// <summary>Needed for the automatic focus, which must run after the element exists.</summary>
    private ElementReference _prospectInput;

    private FolderPathField? _projectFolderField;
    private FolderPathField? _folderField;
    private string? _error;

    /// <summary>The field the current error is about, so the invalid marking lands on the right one.</summary>
    private string? _invalidFieldID;

    /// <summary>The last error text the dialog received, so the error changes only when the refusal actually changes.</summary>
    private string? _seenErrorText;

    private string _prospect = "";
    private string _purpose = "";

    private const string ProjectFolderInputID = "vp-new-project-folder";
    private const string FolderInputID = "vp-new-folder";
    private const string FormID = "vp-new-presentation-form";
    private const string ErrorElementID = "vp-new-presentation-error";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "Title", "New presentation");
        // Closing the shell goes through Cancel, so closing is also ignored while busy.
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Cancel));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildForm);
        builder.AddComponentParameter(4, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "id", FormID);
        builder.AddAttribute(2, "class", "vp-new-presentation");
        builder.AddAttribute(3, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Create));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vp-field");
        builder.AddMarkupContent(6, "<label for=\"vp-new-prospect\">Prospect <span class=\"vp-label-required\">(required)</span></label>");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", "vp-new-prospect");
        builder.AddAttribute(9, "class", "vp-input");
        builder.AddAttribute(10, "type", "text");
        builder.AddAttribute(11, "autocomplete", "off");
        builder.AddAttribute(12, "aria-required", "true");
        // This points at the error element only while it exists, so it never names a missing id.
        builder.AddAttribute(13, "aria-describedby", _error is null ? null : ErrorElementID);
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_prospect));
        builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, value => _prospect = value, _prospect));
        // This ties the oninput binder to the value attribute, so typed text is not overwritten on
        // re-render.
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(16, element => _prospectInput = element);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "vp-field");
        builder.AddMarkupContent(19, "<label for=\"vp-new-purpose\">Purpose</label>");
        builder.OpenElement(20, "textarea");
        builder.AddAttribute(21, "id", "vp-new-purpose");
        builder.AddAttribute(22, "class", "vp-input vp-textarea");
        builder.AddAttribute(23, "rows", "3");
        builder.AddAttribute(24, "aria-describedby", "vp-new-purpose-hint");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_purpose));
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => _purpose = value, _purpose));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(27, "<p id=\"vp-new-purpose-hint\" class=\"vp-hint\">What the video should do for this prospect.</p>");
        builder.CloseElement();

        // The project folder block keeps its own sequence numbers (28–39), so the fields after it
        // keep theirs whether or not it is rendered.
        if (_hasProjectFolders)
        {
            builder.OpenComponent<FolderPathField>(28);
            builder.AddComponentParameter(29, "InputID", ProjectFolderInputID);
            builder.AddComponentParameter(30, "Label", "Project folder");
            builder.AddComponentParameter(31, "Hint", "The planning files: the brief, the steps, the storyboard and its cards. Commit this folder to git.");
            builder.AddComponentParameter(32, "IsRequired", true);
            builder.AddComponentParameter(33, "IsBusy", IsBusy);
            builder.AddComponentParameter(34, "IsInvalid", _invalidFieldID == ProjectFolderInputID);
            builder.AddComponentParameter(35, "ErrorID", ErrorElementID);
            // The suggestion is rebuilt on every render from the current prospect, so it follows
            // the name as it is typed.
            builder.AddComponentParameter(36, "Suggested", ProjectFolders.Suggested(RecentProjectFolder, _prospect));
            builder.AddComponentParameter(37, "OnEdited", EventCallback.Factory.Create(this, ClearError));
            builder.AddComponentParameter(38, "OnPickerFailed", EventCallback.Factory.Create(this, PickerFailed));
            builder.AddComponentReferenceCapture(39, field => _projectFolderField = (FolderPathField)field);
            builder.CloseComponent();
        }

        builder.OpenComponent<FolderPathField>(40);
        builder.AddComponentParameter(41, "InputID", FolderInputID);
        builder.AddComponentParameter(42, "Label", _hasProjectFolders ? "Media folder" : "Folder");
        builder.AddComponentParameter(43, "Hint", _hasProjectFolders
            ? "The video, sound and image files: recordings, clips, music, the edit and the exports. Keep this folder in Dropbox."
            : "Everything for this presentation lives here: narration, storyboard sheets, screen recordings, generated clips, camera takes, music, the edit and the exports.");
        builder.AddComponentParameter(44, "IsBusy", IsBusy);
        builder.AddComponentParameter(45, "IsInvalid", _invalidFieldID == FolderInputID);
        builder.AddComponentParameter(46, "ErrorID", ErrorElementID);
        builder.AddComponentParameter(47, "Suggested", PresentationFolders.Suggested(SuggestedParent, _prospect));
        // The picker starts at the parent folder itself, not at the suggested folder built from
        // the prospect.
        builder.AddComponentParameter(48, "PickerStart", SuggestedParent);
        builder.AddComponentParameter(49, "OnEdited", EventCallback.Factory.Create(this, ClearError));
        builder.AddComponentParameter(50, "OnPickerFailed", EventCallback.Factory.Create(this, PickerFailed));
        builder.AddComponentReferenceCapture(51, field => _folderField = (FolderPathField)field);
        builder.CloseComponent();

        // The live region is always present and only its text changes, so screen readers announce
        // each new error.
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "vp-form-error-region");
        builder.AddAttribute(54, "role", "status");
        builder.AddAttribute(55, "aria-live", "polite");
        if (_error is not null)
        {
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "id", ErrorElementID);
            builder.AddAttribute(58, "class", "vp-form-error");
            builder.AddContent(59, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // The type is button so Cancel does not submit the form.
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "vp-btn");
        builder.AddAttribute(3, "disabled", IsBusy);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(5, "Cancel");
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "submit");
        // The footer sits outside the form element, and the form attribute links this button to it
        // by id.
        builder.AddAttribute(8, "form", FormID);
        builder.AddAttribute(9, "class", "vp-btn vp-btn-primary");
        // This matches the prospect check in Create.
        builder.AddAttribute(10, "disabled", IsBusy || string.IsNullOrWhiteSpace(_prospect));
        builder.AddContent(11, IsBusy ? "Creating…" : "Create presentation");
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // This is read once, so the set of fields stays fixed for the life of the dialog.
        _hasProjectFolders = ProjectFolders.IsHosted(Provider);
    }

    protected override void OnParametersSet()
    {
        // The parent re-renders this dialog for every change, such as IsBusy, so only a changed
        // ErrorText may replace the error. Otherwise a local message like "Name the prospect
        // first." would vanish on the next parent render. A change to null clears the error too.
        if (ErrorText == _seenErrorText)
        {
            return;
        }
        _seenErrorText = ErrorText;

        _error = ErrorText;
        // A refusal from outside is not tied to one field, so no field stays marked invalid.
        _invalidFieldID = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Focus is set only on the first render, so later renders never pull focus back to the
            // prospect.
            await Forms.ElementFocus.TryFocus(_prospectInput);
        }
    }

    /// <summary>
    /// Called when either folder is edited, so a refusal that no longer applies goes away the moment
    /// anyone starts fixing the folder.
    /// </summary>
    private void ClearError()
    {
        _error = null;
        _invalidFieldID = null;
    }

    /// <summary>Called when the browser refused the picker, so the hint is explained rather than silently absent.</summary>
    private void PickerFailed()
    {
        // A picker failure is not about a wrong value, so no field is marked invalid.
        _error = "The folder picker did not open. Type the path instead.";
        _invalidFieldID = null;
    }

    private async Task Create()
    {
        // A second submission while a creation is still running does nothing.
        if (IsBusy)
        {
            return;
        }

        // The submit button is already disabled for a blank prospect; this covers a submission
        // that reaches Create anyway.
        if (string.IsNullOrWhiteSpace(_prospect))
        {
            _error = "Name the prospect first.";
            return;
        }

        // The project folder field is only rendered when the host offers project folders, so
        // without them the reference is null and projectFolder stays null.
        string? projectFolder = _projectFolderField?.Value.Trim();
        if (_hasProjectFolders && string.IsNullOrEmpty(projectFolder))
        {
            _error = "Choose the project folder first.";
            _invalidFieldID = ProjectFolderInputID;
            return;
        }

        // An empty media folder is allowed here and is sent as null.
        string folder = _folderField?.Value.Trim() ?? "";
        // The project folder is checked before the media folder, so only the first bad path is
        // reported and marked.
        if (projectFolder is not null
            && projectFolder.Length > 0
            && !PresentationFolders.IsFullPath(projectFolder))
        {
            _error = "The project folder needs a full path that starts with a drive letter, such as "
                     + "D:\\Projects\\Acme Plumbing\\video-planner.";
            _invalidFieldID = ProjectFolderInputID;
            return;
        }
        if (folder.Length > 0 && !PresentationFolders.IsFullPath(folder))
        {
            string message = _hasProjectFolders
                ? "The media folder needs a full path that starts with a drive letter, such as "
                  + "D:\\Videos\\Acme Plumbing."
                : "Enter a full path that starts with a drive letter, such as D:\\Videos\\Acme Plumbing.";
            _error = message;
            _invalidFieldID = FolderInputID;
            return;
        }

        _error = null;
        _invalidFieldID = null;

        await OnCreate.InvokeAsync(new NewPresentationRequest(
            Prospect: _prospect.Trim(),
            Purpose: _purpose.Trim(),
            Folder: folder.Length == 0 ? null : folder,
            ProjectFolder: _hasProjectFolders ? projectFolder : null));
        // A refusal that repeats the last one changes no parameter, so it is shown from here.
        _error ??= ErrorText;
    }

    /// <summary>
    /// Cancelling while a creation is running is ignored.
    /// </summary>
    private Task Cancel() => IsBusy ? Task.CompletedTask : OnCancel.InvokeAsync();
}
