using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Media;

/// <summary>
///     One library tile's preview: the file's own bytes as an image, or a video with no controls, so
///     a tile reads as the clip rather than a generic card.
///     <para>
///         The source is <see cref="IFileQueries.URLFor" />. A kind with no bytes to draw (audio or
///         a document) keeps the placeholder label.
///     </para>
///     <para>
///         An image that fails to load swaps in the placeholder from the DOM, so the tile never
///         draws a broken-image icon.
///     </para>
/// </summary>
public class MediaThumb : ComponentBase
{
	/// <summary>The file's place in the bin.</summary>
	[Parameter]
	[EditorRequired]
	public string RelativePath { get; set; } = "";

	/// <summary>The kind the catalogue gave the file, which picks image, video, or no preview.</summary>
	[Parameter]
	public FileKind Kind { get; set; }

	/// <summary>The tile's width-to-height ratio, set as a CSS custom property.</summary>
	[Parameter]
	public string AspectRatio { get; set; } = "1 / 1";

	[Inject]
	private IFileQueries Files { get; set; } = null!;

	/// <inheritdoc />
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Null when the path cannot be resolved on the platform. That case draws the text
		// placeholder instead of a source.
		var url = Files.URLFor(RelativePath);

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "vp-media-thumb");
		// The value goes into the style as given, for example "16 / 9".
		builder.AddAttribute(2, "style", $"--vp-thumb-ratio: {(AspectRatio)}");

		if (url is null)
		{
			// No platform to resolve the path on: say nothing rather than render a broken source.
			builder.AddMarkupContent(3, "<div class=\"vp-thumb-placeholder\">Preview unavailable</div>");
		}
		else if (Kind == FileKind.Image)
		{
			builder.OpenElement(4, "img");
			builder.AddAttribute(5, "src", url);
			builder.AddAttribute(6, "loading", "lazy");
			builder.AddAttribute(7, "decoding", "async");
			// An empty alt keeps the preview out of what screen readers announce.
			builder.AddAttribute(8, "alt");
			builder.AddAttribute(9, "draggable", "false");
			// Marks the tile failed, which switches to the placeholder rendered beside the image.
			builder.AddAttribute(10, "onerror", "this.closest('.vp-media-thumb').classList.add('is-failed')");
			builder.CloseElement();

			builder.AddMarkupContent(11, "\n        ");
			// Always rendered beside the image, so the onerror handler has something to reveal.
			builder.AddMarkupContent(12, "<div class=\"vp-thumb-placeholder vp-thumb-failed\">Not downloaded yet</div>");
		}
		else if (Kind == FileKind.Video)
		{
			builder.OpenElement(13, "video");
			builder.AddAttribute(14, "src", url);
			// Muted, metadata-only and inline: it loads just enough for a still frame and never
			// plays with sound.
			builder.AddAttribute(15, "muted");
			builder.AddAttribute(16, "preload", "metadata");
			builder.AddAttribute(17, "playsinline");
			// Kept out of the tab order and the accessibility tree, so focus and announcements
			// belong to the tile.
			builder.AddAttribute(18, "tabindex", "-1");
			builder.AddAttribute(19, "aria-hidden", "true");
			builder.AddAttribute(20, "draggable", "false");
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "vp-thumb-placeholder");
			// Pdf and Document share one label, and every other kind reads "File".
			builder.AddContent(23, Kind switch
			{
				FileKind.Audio => "Audio",
				FileKind.Pdf or FileKind.Document => "Document",
				_ => "File"
			});
			builder.CloseElement();
		}

		builder.CloseElement();
	}
}
