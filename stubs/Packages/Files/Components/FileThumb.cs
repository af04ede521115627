// Stand-in for TELTATRO.FilesContext.Blick.Components' file thumbnail: a picture of an image file,
// a still of a video, and the file's name for any other kind.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>A small preview of one file.</summary>
public sealed class FileThumb : ComponentBase
{
    [Parameter, EditorRequired] public FileEntry Entry { get; set; } = null!;

    [Inject] private IFileQueries Files { get; set; } = null!;

    /// <summary>Keeps a picture or still within the space its tile gives it.</summary>
    private const string PreviewSize = "max-width:100%;max-height:100%";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var url = Files.URLFor(Entry.RelativePath);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "files-thumb");
        if (url is not null && Entry.Kind == FileKind.Image)
        {
            builder.OpenElement(2, "img");
            builder.AddAttribute(3, "src", url);
            builder.AddAttribute(4, "alt", "");
            builder.AddAttribute(5, "style", PreviewSize);
            builder.CloseElement();
        }
        else if (url is not null && Entry.Kind == FileKind.Video)
        {
            builder.OpenElement(6, "video");
            builder.AddAttribute(7, "src", url);
            builder.AddAttribute(8, "preload", "metadata");
            builder.AddAttribute(9, "muted");
            builder.AddAttribute(10, "style", PreviewSize);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(11, Entry.Name);
        }
        builder.CloseElement();
    }
}
