using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.VideoProducerContext.Blick.Display;

namespace TELTATRO.VideoProducerContext.Blick.Components.Media;

/// <summary>
/// The media picker the editors share: a <see cref="FilePicker"/> with a header naming the folder shown,
/// and, where <see cref="ImagesOnly"/> is on, everything that cannot be used disabled with the reason.
/// </summary>
public class MediaPickerDialog : ComponentBase
{
    public const string KeyframesTakeImagesOrVideoFrames = "Keyframes take images, or the first frame of a video";

    [Parameter] public EventCallback<IReadOnlyList<FileEntry>> OnPicked { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Where the picker starts: a folder under the root, or "" for the root itself.</summary>
    [Parameter] public string StartFolder { get; set; } = "";

    [Parameter] public bool AllowMultiple { get; set; } = true;

    /// <summary>Where on, anything but an image comes back disabled, with the reason.</summary>
    [Parameter] public bool ImagesOnly { get; set; }

    /// <summary>Lets a video be picked as well, standing for its first frame.</summary>
    [Parameter] public bool AllowVideoFrames { get; set; }

    /// <summary>"Attach media", or "Use an image" where one thing is wanted.</summary>
    [Parameter] public string Title { get; set; } = "Attach media";

    /// <summary>"Attach" / "Use" / "Choose", leading the count ("Attach 3") where several may go.</summary>
    [Parameter] public string ConfirmVerb { get; set; } = "Attach";

    /// <summary>What a non-image's disabled row and its tooltip say where <see cref="ImagesOnly"/> is on.</summary>
    [Parameter] public string NonImageReason { get; set; } = "Keyframes take images";

    [Inject] private IServiceProvider Provider { get; set; } = default!;

    private string ConfirmLabel(IReadOnlyList<FileEntry> picked)
    {
        if (!AllowMultiple)
        {
            // With a single choice, the label follows the pick. It prompts while nothing is picked
            // and says "Use its first frame" for a video.
            return picked.Count == 0
                ? (AllowVideoFrames ? "Choose an image or a video" : "Choose an image")
                : picked[0].Kind == FileKind.Video ? "Use its first frame" : "Use this image";
        }
        // For example, ConfirmVerb "Use" with 3 picked gives "Use 3", and nothing picked gives
        // "Use 0".
        return $"{ConfirmVerb} {picked.Count}";
    }

    /// <summary>Null where anything pickable may be; otherwise why this one may not.</summary>
    private Func<FileEntry, string?>? UnpickableReason => ImagesOnly ? NonImageReasonFor : null;

    private string? NonImageReasonFor(FileEntry entry)
        => entry.Kind == FileKind.Image || (AllowVideoFrames && entry.Kind == FileKind.Video)
            ? null
            : NonImageReason;

    private RenderFragment<string> Header => folder => builder =>
    {
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "vp-picker-path");
        builder.AddContent(15, PathOf(folder));
        builder.CloseElement();
    };

    private string PathOf(string folder)
    {
        var path = MediaPaths.DisplayPathOf(Provider, folder);
        // An empty or null display path means the root. It is named "Content folder", matching the
        // picker's RootLabel.
        return string.IsNullOrEmpty(path) ? "Content folder" : path!;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-media-picker");
        builder.OpenComponent<FilePicker>(2);
        builder.AddComponentParameter(3, "Title", Title);
        // The root is always "", so StartFolder is taken relative to it.
        builder.AddComponentParameter(4, "RootFolder", "");
        builder.AddComponentParameter(5, "Folder", StartFolder);
        builder.AddComponentParameter(6, "RootLabel", "Content folder");
        builder.AddComponentParameter(7, "MultiSelect", AllowMultiple);
        builder.AddComponentParameter(8, "Unpickable", UnpickableReason);
        builder.AddComponentParameter(9, "ConfirmTextFor", new Func<IReadOnlyList<FileEntry>, string>(ConfirmLabel));
        builder.AddComponentParameter(10, "HeaderContent", Header);
        builder.AddComponentParameter(11, "OnPicked",
            EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, OnPicked));
        builder.AddComponentParameter(12, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
