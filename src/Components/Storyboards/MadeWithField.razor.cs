/*
 * Lets the user name the image tool for one media item, editing a local copy and saving it only
 * when the field loses focus. OnParametersSet keeps the edited text, the last saved value and the
 * shown image in step, so that a re-render of the same image does not wipe unsaved typing. Commit
 * trims the text and skips the save when nothing changed. Otherwise it calls the stamp command and
 * then asks the cascading workspace handle to reload media. A failure is logged and shown under
 * the field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

// Which image tool an image was made in — the user's own words for it.
public class MadeWithField : ComponentBase
{
    [Inject] private IErrorLogger Logger { get; set; } = default!;
    [Inject] private IMediaStyleStampCommands Stamps { get; set; } = default!;

    /// <summary>
    /// Optional. Without a workspace handle the suggestions list is empty and no reload follows a
    /// save.
    /// </summary>
    [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }
    [Parameter, EditorRequired] public MediaItem Image { get; set; } = default!;
    [Parameter, EditorRequired] public string ID { get; set; } = "";

    // Tool names already recorded on other images, so the same tool is spelled the same way.
    IReadOnlyList<string> Suggestions =>
        StyleStamps.ToolNames(Handle?.MediaByID.Values ?? []);

    /// <summary>
    /// Id of the image the text was last loaded for. The first OnParametersSet always loads the
    /// recorded value, because _text and _saved both start empty and so compare equal.
    /// </summary>
    private Guid _shownFor = Guid.Empty;
    private string _text = "";
    /// <summary>
    /// Value last known to be stored. It is compared with the typed text to detect unsaved edits
    /// and to skip saves that would change nothing.
    /// </summary>
    private string _saved = "";
    /// <summary>
    /// Message shown under the field. Null hides it.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-field vp-made-with");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", ID);
        builder.AddContent(4, "Made with");
        builder.CloseElement();

        builder.OpenComponent<SuggestionBox>(6);
        builder.AddComponentParameter(7, "ID", ID);
        builder.AddComponentParameter(8, "Label", "Made with");
        builder.AddComponentParameter(9, "Suggestions", Suggestions);
        builder.AddComponentParameter(10, "Value", _text);
        // Each keystroke only updates the local text. Nothing is saved until blur.
        builder.AddComponentParameter(11, "ValueChanged",
            EventCallback.Factory.Create<string>(this, text => _text = text));
        // Saving happens here, on leaving the field.
        builder.AddComponentParameter(12, "OnBlur", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();

        builder.AddMarkupContent(14, "<p class=\"vp-hint\">The image tool's name, as you call it. Optional.</p>");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "vp-form-error-region");
        builder.AddAttribute(17, "role", "status");
        builder.AddAttribute(18, "aria-live", "polite");
        // The live region is rendered even when empty, so that an error appearing inside it is
        // announced.
        if (_error is not null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "id", ID + "-error");
            builder.AddAttribute(21, "class", "vp-form-error");
            builder.AddContent(22, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    // A different image means another tool: take whatever it was recorded as.
    protected override void OnParametersSet()
    {
        string recorded = Image.StyleStamp?.MadeWith ?? "";
        // Reload the text when the image changed, or when there is no unsaved edit. For example, a
        // refresh of the same image while the user has typed "B" over saved "A" keeps "B".
        if (Image._id != _shownFor || _text == _saved)
            _text = recorded;

        _shownFor = Image._id;
        // Always follows the stored value, so the next Commit compares against what is now
        // recorded.
        _saved = recorded;
    }

    private async Task Commit()
    {
        // Trimmed, so " X " and "X" count as the same value. An empty result is still sent when it
        // differs from the saved value, which clears the name.
        string typed = _text.Trim();
        if (typed == _saved) return;

        _error = null;
        try
        {
            await Stamps.SetMadeWith(Image._id, typed);
            // Set only after the command returns, so a failed save is tried again on the next
            // blur.
            _saved = typed;

            // Reload the media so the board shows the new name now, rather than
            // waiting for the next reload.
            if (Handle is not null)
                await Handle.ReloadMedia();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception,
                $"Could not record the image tool of {Image.RelativePath}.");
            _error = "Could not save the tool's name: " + exception.Message + ". Try again.";
        }
    }
}
