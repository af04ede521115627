/*
 * Shows a modal dialog that asks for a project folder and hands the result to the parent through
 * OnOpen or OnCancel. BuildRenderTree puts a form body and a button footer inside ModalShell. The
 * footer's Open button submits the form by its id, which runs Open. Open trims the text from the
 * captured FolderPathField and either sets an error shown in the live region or passes the path to
 * OnOpen. Editing the field clears the error.
 */
using System;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Blick.Display;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations
{
    /// <summary>
    /// Asks for an existing project folder.
    /// </summary>
    public class OpenProjectFolderDialog : ComponentBase
    {
        /// <summary>
        /// Set by the reference capture when the body renders. While it is still null, Open treats
        /// the path as empty.
        /// </summary>
        private FolderPathField? _field;
        /// <summary>
        /// The error message shown under the field. Null hides the paragraph. Open's checks set it
        /// and ClearError resets it.
        /// </summary>
        private string? _error;

        [Parameter, EditorRequired]
        public EventCallback<string> OnOpen { get; set; }

        [Parameter, EditorRequired]
        public EventCallback OnCancel { get; set; }

        /// <summary>
        /// When true, the field is told it is busy, both buttons render disabled, and Open and
        /// Cancel return at once.
        /// </summary>
        [Parameter]
        public bool IsBusy { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalShell>(0);
            builder.AddComponentParameter(1, "Title", "Open project folder");
            // Closing the shell goes through Cancel, so it is ignored while IsBusy is true.
            builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Cancel));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildBody);
            builder.AddComponentParameter(25, "Footer", (RenderFragment)BuildFooter);
            builder.CloseComponent();
        }

        private void BuildBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "form");
            builder.AddAttribute(5, "id", "vp-open-project-form");
            builder.AddAttribute(6, "class", "vp-new-presentation");
            builder.AddAttribute(7, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Open));

            builder.OpenComponent<FolderPathField>(8);
            builder.AddComponentParameter(9, "InputID", "vp-open-project-path");
            builder.AddComponentParameter(10, "Label", "Project folder");
            builder.AddComponentParameter(11, "Hint",
                "The planning files: the brief, the steps, the storyboard and its cards. "
                + "Commit this folder to git.");
            builder.AddComponentParameter(12, "IsRequired", true);
            builder.AddComponentParameter(13, "IsBusy", IsBusy);
            // Any edit removes the old error, so it doesn't stay visible after the user changes
            // the path.
            builder.AddComponentParameter(14, "OnEdited", EventCallback.Factory.Create(this, ClearError));
            builder.AddComponentReferenceCapture(15, value => _field = (FolderPathField)value);
            builder.CloseComponent();

            builder.AddMarkupContent(16, "\n            ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "vp-form-error-region");
            builder.AddAttribute(19, "role", "status");
            // The container is rendered even without an error, so assistive technology can
            // announce the paragraph when it is added.
            builder.AddAttribute(20, "aria-live", "polite");
            if (_error != null)
            {
                builder.OpenElement(21, "p");
                builder.AddAttribute(22, "id", "vp-open-project-error");
                builder.AddAttribute(23, "class", "vp-form-error");
                builder.AddContent(24, _error);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "vp-btn");
            builder.AddAttribute(29, "disabled", IsBusy);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(31, "Cancel");
            builder.CloseElement();

            builder.AddMarkupContent(32, "\n        ");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "submit");
            // The footer is outside the form element. The form attribute links this button to the
            // form by its id, so clicking it submits that form.
            builder.AddAttribute(35, "form", "vp-open-project-form");
            builder.AddAttribute(36, "class", "vp-btn vp-btn-primary");
            builder.AddAttribute(37, "disabled", IsBusy);
            builder.AddContent(38, "Open");
            builder.CloseElement();
        }

        private void ClearError()
        {
            _error = null;
        }

        private async Task Open()
        {
            // Stops a second open while the parent is still handling the first.
            if (IsBusy) return;

            // Whitespace-only input trims to an empty string, and a missing field reference also
            // gives an empty string. For example, "  D:\Work  " becomes "D:\Work".
            string path = _field?.Value.Trim() ?? "";
            if (path.Length == 0)
            {
                _error = "Choose the project folder first.";
                return;
            }

            // PresentationFolders.IsFullPath decides what counts as a full path.
            if (!PresentationFolders.IsFullPath(path))
            {
                _error = "The project folder needs a full path that starts "
                    + "with a drive letter, such as D:\\Projects\\Acme "
                    + "Plumbing\\video-planner.";
                return;
            }

            // Only a trimmed, non-empty path that passed both checks reaches the parent.
            await OnOpen.InvokeAsync(path);
        }

        private Task Cancel()
        {
            // A cancel while busy is dropped, and a completed task is returned instead.
            if (IsBusy) return Task.CompletedTask;
            return OnCancel.InvokeAsync();
        }
    }
}
