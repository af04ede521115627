using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Workspace;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

public partial class LocationViewPromptArea : BlurCommitEditor
{
    private const string NoImageHint = "Paste into your image generator.";
    private const string OneImageHint = "Paste into your image generator with the image below attached.";
    private const string ImagesHint = "Paste into your image generator with the images below attached.";

    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    [Parameter, EditorRequired]
    public Location Location { get; set; } = null!;

    [Parameter, EditorRequired]
    public LocationView View { get; set; } = null!;

    [Parameter, EditorRequired]
    public string IDPrefix { get; set; } = "";

    /// <summary>
    /// The session's media, for the main image and the style reference's name.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } =
        new Dictionary<Guid, MediaItem>();

    /// <summary>
    /// Names the location in the accessible labels, so this control does not
    /// announce itself as "Prompt".
    /// </summary>
    [Parameter]
    public string Subject { get; set; } = "";

    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    /// <summary>
    /// Jumps to the main image when it has not been made yet.
    /// </summary>
    [Parameter]
    public EventCallback OnGoToMain { get; set; }

    /// <summary>
    /// Jumps to the base prompt, where the style reference is set.
    /// </summary>
    [Parameter]
    public EventCallback OnGoToBasePrompt { get; set; }

    private string StyleMissingID => $"{IDPrefix}style-missing";

    private ReferenceImageName? StyleReferenceName =>
        StyleReferenceColumn.NameFor(MediaByID, Storyboard.BasePrompt);

    private string HintKind
    {
        get
        {
            // Counts the main image if it is on disk and the style reference if its name resolves.
            // With the main image missing and a style reference set, the count is 1, giving
            // "one-image".
            int attached = (MainImage is null ? 0 : 1) + (StyleReferenceName is null ? 0 : 1);
            return attached switch { 0 => "no-image", 1 => "one-image", _ => "images" };
        }
    }

    /// <summary>
    /// Keyed off the same string as data-hint-kind, so the hint text and the attribute never
    /// disagree.
    /// </summary>
    private string PromptHint =>
        HintKind switch
        {
            "no-image" => NoImageHint,
            "one-image" => OneImageHint,
            _ => ImagesHint,
        };

    private string LocationName => LocationNames.Of(Location);

    /// <summary>
    /// The main image counts only if the location's reference ID is in MediaByID and the item is
    /// not marked missing. Otherwise the markup shows the "Go to Main" slot instead.
    /// </summary>
    private MediaItem? MainImage =>
        Location.ReferenceMediaItemID is { } id &&
        MediaByID.TryGetValue(id, out var media) && !media.IsMissing
            ? media : null;

    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    /// <summary>
    /// A main image name is passed only when the item is on disk and MainImageToAttach also returns
    /// one. Its label comes from that result. Without a workspace handle, no extra lines are
    /// passed.
    /// </summary>
    private string Composed => LocationPrompt.ForView(
        Storyboard, Location, View,
        MainImage is { } main && LocationPrompt.MainImageToAttach(Location) is { } attached
            ? new ReferenceImageName(Display.MediaPaths.FileNameOf(main.RelativePath), attached.Label)
            : null,
        StyleReferenceName,
        Handle?.ExtraPromptLines);

    /// <summary>
    /// The two attachments a prompt runs against: this location's main image,
    /// then the Style Reference. Either one that is not on disk is left out
    /// rather than sent blank.
    /// </summary>
    private IReadOnlyList<ImagePromptReference> References()
    {
        var main = MainImage is not null &&
            LocationPrompt.MainImageToAttach(Location) is { } attached
                ? ImagePromptReferences.OnDisk(MediaByID.Values, attached.MediaItemID, attached.Label)
                : null;
        var style = ImagePromptReferences.OnDisk(
            MediaByID.Values, Storyboard.BasePrompt.StyleReferenceMediaItemID,
            "style reference");
        // OfType drops the nulls, so the list holds zero to two entries, main image first.
        return new[] { main, style }.OfType<ImagePromptReference>().ToList();
    }

    private async Task Reveal(MediaItem image)
    {
        // Cleared first so a message from an earlier failed reveal does not stay up after a later
        // success.
        _revealNotice = null;
        try { await OnReveal.InvokeAsync(image.RelativePath); }
        catch (Exception ex) { _revealNotice = Hosting.RevealNotShownException.Describe(ex); }
    }
    private string? _revealNotice;
}
