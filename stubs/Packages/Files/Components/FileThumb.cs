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
            builder.CloseElement();
        }
        else if (url is not null && Entry.Kind == FileKind.Video)
        {
            builder.OpenElement(5, "video");
            builder.AddAttribute(6, "src", url);
            builder.AddAttribute(7, "preload", "metadata");
            builder.AddAttribute(8, "muted");
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(9, Entry.Name);
        }
        builder.CloseElement();
    }
}
