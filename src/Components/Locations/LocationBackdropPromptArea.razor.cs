using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

/// <summary>
/// The location backdrop prompt editor — the editable backdrop prompt with its hint, the final text with its
/// copy and send buttons, the style-missing line, and the style reference image to attach when the storyboard
/// has one. The final text is <see cref="LocationPrompt.ForBackdrop"/>. Shared by the location dialog and the
/// Source-tab location section.
/// </summary>
public partial class LocationBackdropPromptArea : BlurCommitEditor
{
    /// <summary>
    /// The final text's hint when no reference image is attached.
    /// </summary>
    private const string NoImageHint = "Paste into your image generator.";

    /// <summary>
    /// The final text's hint when the style reference image is attached.
    /// </summary>
    private const string OneImageHint = "Paste into your image generator with the image below attached.";

    /// <summary>
    /// The storyboard the location belongs to — its base prompt supplies the style and the style reference
    /// image.
    /// </summary>
    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = default!;

    /// <summary>
    /// The location being edited — its backdrop prompt is edited in place.
    /// </summary>
    [Parameter, EditorRequired]
    public Location Location { get; set; } = default!;

    /// <summary>
    /// Invoked with the id of a thumbnail media item to reveal in the medias list — the platform glue's
    /// response to the reference miniature's 👁 button. When unwired (a platform without a media list, or
    /// none mounted) the reveal is a no-op.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    /// <summary>
    /// Invoked to reveal the base prompt — the platform glue's response to a click on the style line while
    /// the style is missing. When unwired no cue is offered.
    /// </summary>
    [Parameter]
    public EventCallback OnGoToBasePrompt { get; set; }

    /// <summary>
    /// The style-missing paragraph's DOM id (see <see cref="StyleMissingLine"/>).
    /// </summary>
    private string StyleMissingID => $"{IDPrefix}style-missing";

    /// <summary>
    /// The style image's file name on disk, or <c>null</c> when the style has no attachable copy —
    /// resolved from the media by id (<see cref="StyleReferenceColumn.NameFor"/>).
    /// </summary>
    private ReferenceImageName? StyleReferenceName
        => StyleReferenceColumn.NameFor(MediaByID, Storyboard.BasePrompt);

    /// <summary>
    /// The live take handle, cascaded from the page — the extra prompt lines added to the final text.
    /// </summary>
    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    /// <summary>
    /// The final text while editing — <see cref="LocationPrompt.ForBackdrop"/> over the storyboard, the
    /// location as typed, the style image's name and the handle's extra prompt lines.
    /// </summary>
    private string Composed => LocationPrompt.ForBackdrop(
        Storyboard, Location, StyleReferenceName, extraLines: Handle?.ExtraPromptLines);

    /// <summary>
    /// The storyboard's style image as the one reference sent along the prompt (see
    /// <see cref="StyleReferenceName"/>). Empty when the style has no attachable copy (nothing attached, or
    /// attached files missing).
    /// </summary>
    private IReadOnlyList<ImagePromptReference> StyleReferences()
        => ImagePromptReferences.OnDisk(MediaByID.Values, Storyboard.BasePrompt.StyleReferenceMediaItemID,
            "style reference") is { } name
            ? [name]
            : [];

    /// <summary>
    /// A prefix for every DOM id in this area — must make the ids unique among the ids on the page.
    /// </summary>
    [Parameter, EditorRequired]
    public string IDPrefix { get; set; } = "";

    /// <summary>
    /// The subject's own name, woven into the wording (<c>"Copy the backdrop prompt for the living
    /// room"</c>).
    /// </summary>
    [Parameter]
    public string Subject { get; set; } = "";

    /// <summary>
    /// The hint under the prompt text area, which also describes the field.
    /// </summary>
    [Parameter]
    public string TextHint { get; set; } = "";

    /// <summary>
    /// The media items by id — where the style reference image is looked up. Optional; when unwired there is
    /// nothing to name as a reference.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();
}
