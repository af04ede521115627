using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The style-reference box: the picture set on the Base prompt at a wide
/// aspect, with its file name and a Reveal button, or a "missing" mark and a
/// link to the Base prompt when the picture is not on disk.
/// Nothing is drawn when the Base prompt has no style reference set.
/// </summary>
public partial class StyleReferenceColumn : ComponentBase
{
    private string? _revealNotice;

    [Parameter, EditorRequired]
    public BasePrompt BasePrompt { get; set; } = default!;

    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } =
        new Dictionary<Guid, MediaItem>();

    [Parameter]
    public EventCallback OnGoToBasePrompt { get; set; }

    // Prefixed to every element ID this box renders.
    [Parameter, EditorRequired]
    public string IDPrefix { get; set; } = "";

    /// <summary>
    /// Shares OnDisk with NameFor, so the box shows a picture exactly when prompts are given a name
    /// for it.
    /// </summary>
    private MediaItem? Image
    {
        get { return OnDisk(MediaByID, BasePrompt); }
    }

    /// <summary>
    /// The style reference as a reference image name: the picture's file name,
    /// named for the part it plays ("style reference"). Null where there is no
    /// usable picture.
    /// </summary>
    public static ReferenceImageName? NameFor(IReadOnlyDictionary<Guid, MediaItem> mediaByID, BasePrompt basePrompt)
    {
        MediaItem? image = OnDisk(mediaByID, basePrompt);

        if (image is null)
            return null;

        // Only the file name is used, not its folder path.
        return new ReferenceImageName(MediaPaths.FileNameOf(image.RelativePath), "style reference");
    }

    /// <summary>
    /// The image, if the link is a live one: null when no style reference is
    /// set, when the media item is unknown, or when its file is missing.
    /// </summary>
    private static MediaItem? OnDisk(IReadOnlyDictionary<Guid, MediaItem> mediaByID, BasePrompt basePrompt)
    {
        if (!basePrompt.StyleReferenceMediaItemID.HasValue)
            return null;

        Guid id = basePrompt.StyleReferenceMediaItemID.GetValueOrDefault();

        // An unknown ID and a missing file are treated alike: the markup then shows the "Missing"
        // slot with the link to the Base prompt.
        if (!mediaByID.TryGetValue(id, out MediaItem? image) || image.IsMissing)
            return null;

        return image;
    }

    private async Task Reveal(MediaItem image)
    {
        // Cleared first so a notice from an earlier failed reveal does not stay up after a later
        // one succeeds.
        _revealNotice = null;

        try
        {
            await OnReveal.InvokeAsync(image.RelativePath);
        }
        catch (Exception ex)
        {
            // A failure in the reveal handler becomes a notice beside the button instead of
            // propagating out of the click.
            _revealNotice = RevealNotShownException.Describe(ex);
        }
    }
}
