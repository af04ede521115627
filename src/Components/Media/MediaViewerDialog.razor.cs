using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Media;

/// <summary>
/// The branded view of one thumbnail-media file shown in place: the picture or video, its filename as the
/// heading, Previous / Next arrows stepping through the given files, and a Close button.
/// </summary>
public partial class MediaViewerDialog : ComponentBase
{
    /// <summary>
    /// The shown file's DOM id — the carrier holding its path and kind for the harness.
    /// </summary>
    public const string ShownID = "vp-media-viewer-file";

    /// <summary>
    /// The Previous arrow's DOM id.
    /// </summary>
    public const string PreviousID = "vp-media-viewer-previous";

    /// <summary>
    /// The Next arrow's DOM id.
    /// </summary>
    public const string NextID = "vp-media-viewer-next";

    /// <summary>
    /// The "<c>position / count</c>" counter's DOM id.
    /// </summary>
    public const string CounterID = "vp-media-viewer-counter";

    /// <summary>
    /// The preview-not-available panel's DOM id.
    /// </summary>
    public const string NoPreviewID = "vp-media-viewer-no-preview";

    /// <summary>
    /// The position, within <see cref="Files"/>, of the file on show.
    /// </summary>
    private int _index;

    /// <summary>
    /// The file last seeded from — telling a changed <see cref="Start"/> apart from a routine re-render.
    /// </summary>
    private FileEntry? _seenStart;

    /// <summary>
    /// The file queries — the URL the media is served from.
    /// </summary>
    [Inject]
    private IFileQueries Queries { get; set; } = default!;

    /// <summary>
    /// The folder's files to step through, in display order — normally the folder's media files plus the one
    /// the reviewer chose. When empty, only the <see cref="Start"/> file is shown.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<FileEntry> Files { get; set; } = [];

    /// <summary>
    /// The chosen file — the picture or video the dialog opens on.
    /// </summary>
    [Parameter, EditorRequired]
    public FileEntry Start { get; set; } = default!;

    /// <summary>
    /// Invoked when the reviewer closes the viewer.
    /// </summary>
    [Parameter, EditorRequired]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Seeds an empty <see cref="Files"/> with the <see cref="Start"/> file, and opens on <see cref="Start"/>
    /// where it sits in that list.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Seeding guarantees at least one entry, so the markup's Files[_index] never indexes an
        // empty list.
        if (Files.Count == 0)
            Files = [Start];

        // Only a new Start instance reseeds; a routine re-render keeps the file the reviewer
        // stepped to. A different instance of the same file does reseed.
        if (ReferenceEquals(_seenStart, Start))
            return;
        _seenStart = Start;

        // Matched by path, case-insensitively, not by reference, so Start need not be the same
        // instance as its entry in Files.
        int position = Files.ToList().FindIndex(file =>
            file.RelativePath.Equals(Start.RelativePath, StringComparison.OrdinalIgnoreCase));
        // A Start missing from Files gives -1 here, so the viewer opens on the first file instead.
        _index = Math.Max(0, position);
    }

    /// <summary>
    /// Steps the shown file by <paramref name="by"/>, wrapping around at either end. A single-file list has
    /// nowhere to step to and stays put.
    /// </summary>
    private void Step(int by)
    {
        // With one file, neither the arrows nor the arrow keys step anything.
        if (Files.Count < 2)
            return;
        // C# % keeps the dividend's sign, so Count is added first to keep it non-negative. With 5
        // files, stepping back from 0 gives (0 - 1 + 5) % 5 = 4. This holds only while |by| ≤
        // Count; callers pass ±1.
        _index = (_index + by + Files.Count) % Files.Count;
    }

    /// <summary>
    /// The viewer's backdrop keydown — the arrow keys step the shown file. Modified or other keys are left
    /// alone; the video's native controls sit inside the viewer and keep their keydowns to themselves, so
    /// only keys that reach the backdrop step anything.
    /// </summary>
    private void StepFromKey(KeyboardEventArgs args)
    {
        // Any modifier held means the key never steps the file.
        if (args.AltKey || args.CtrlKey || args.ShiftKey || args.MetaKey)
            return;
        if (args.Key == "ArrowRight")
            Step(+1);
        else if (args.Key == "ArrowLeft")
            Step(-1);
    }

    /// <summary>
    /// A focused video's keydown — no-op. It exists so the keydown is registered with propagation stopped on
    /// the video element (see <see cref="BuildRenderTree"/>): keys pressed on the video then work its native
    /// controls and never reach the backdrop's step-through.
    /// </summary>
    private static void KeepKeyOnVideo(KeyboardEventArgs args)
    {
    }
}
