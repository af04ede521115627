/*
 * Renders one shot's picture and the caption row beneath it, and `IsGenerated` decides which
 * picture that is. Before generation it shows the shot's linked file, a missing-file notice, the
 * start image or a drop hint. After generation it shows the start image (which can be enlarged),
 * the clip in the animation-and-editing section, and the end image. The parent supplies the
 * keyframe, the loaded media items and the callbacks; every action here only raises a callback and
 * waits for new parameters. Local view state is tied to the shot and section in `_boundID` and
 * `_seenSection`, and `OnParametersSet` resets it when either changes. After a clear,
 * `OnAfterRenderAsync` moves focus once the parent has removed the pointer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>The picture column of a shot's rows.</summary>
/// <remarks>
/// Before the storyboard is generated it shows the shot's file. Afterwards it shows the start
/// image, which can be enlarged and stepped through with the other shots' images, or the clip.
/// </remarks>
public class ShotPicture : ComponentBase
{
    /// <summary>
    /// Element ids for the caption's buttons. The pick and change ids are also the argument passed
    /// to `OnPickImage` or `OnPickAsset`, so the handler receives the id of the button that asked.
    /// `ImagePickID` is also where focus goes after the start image is cleared.
    /// </summary>
    public const string ImagePickID = "vp-shot-image-pick";
    public const string ImageChangeID = "vp-shot-image-change";
    public const string FilePickID = "vp-shot-file-pick";
    public const string ClipClearID = "vp-shot-picture-clip-clear";

    /// <summary>The button that opens the start image, and its lightbox.</summary>
    public const string EnlargeID = "vp-shot-image-open";
    public const string EnlargedID = "vp-shot-image-enlarged";
    public const string PreviousFrameID = "vp-shot-image-previous";
    public const string NextFrameID = "vp-shot-image-next";
    public const string FrameCounterID = "vp-shot-image-counter";

    /// <summary>The caption of a shot whose only picture is its start image, and the button that makes that image its file.</summary>
    public const string StartImageFallbackID = "vp-shot-file-from-start";
    public const string UseAsFileID = "vp-shot-file-use-start";
    /// <summary>
    /// Id of the alert that shows `MoveError` beneath the use-as-file button.
    /// </summary>
    public const string MoveErrorID = "vp-shot-file-use-start-error";

    /// <summary>
    /// Required: every derived flag and the drop zone read its pointers and `_id`, so it must be
    /// set before the first render.
    /// </summary>
    [Parameter][EditorRequired] public Keyframe Keyframe { get; set; } = null!;
    [Parameter] public Storyboard? Storyboard { get; set; }
    /// <summary>
    /// Loaded media by id. It is used to find the other shots' start images for the lightbox and to
    /// decide whether a supplied-file shot's picture is only attached as its start image. When it
    /// is null, the lightbox holds this shot alone and the use-as-file offer is not shown.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem>? MediaByID { get; set; }

    /// <summary>Whether this storyboard has been generated.</summary>
    [Parameter] public bool IsGenerated { get; set; }
    /// <summary>
    /// The open section of the shot. The animation-and-editing section switches a generated picture
    /// to the clip and changes the drop zone, and a change of section resets the local picture
    /// state.
    /// </summary>
    [Parameter] public ShotSection OpenSection { get; set; }

    /// <summary>The shot's number in the storyboard, from 0. Feeds the "End · Shot n" title.</summary>
    [Parameter] public int Number { get; set; }
    /// <summary>
    /// Whether a later shot exists; the end image is drawn only when this is true.
    /// </summary>
    [Parameter] public bool HasNext { get; set; }

    /// <summary>
    /// The loaded start image, end image and linked file. Each may be present yet marked missing,
    /// which counts as absent for display but still supplies a file name for the missing-file
    /// messages.
    /// </summary>
    [Parameter] public MediaItem? Image { get; set; }
    [Parameter] public MediaItem? EndImage { get; set; }
    [Parameter] public MediaItem? Asset { get; set; }
    /// <summary>
    /// Disables the pick, change, clear, link and use-as-file buttons while the parent is working
    /// on an earlier action.
    /// </summary>
    [Parameter] public bool IsBusy { get; set; }
    [Parameter] public EventCallback<string> OnPickImage { get; set; }
    [Parameter] public EventCallback OnClearImage { get; set; }
    [Parameter] public EventCallback<string> OnPickAsset { get; set; }
    [Parameter] public EventCallback OnClearAsset { get; set; }
    [Parameter] public EventCallback OnUseStartImageAsFile { get; set; }

    /// <summary>Why the last attempt to move the start image was refused, if it was.</summary>
    [Parameter] public string? MoveError { get; set; }

    /// <summary>
    /// Both the keyframe pointer and a loaded item not marked missing are required, so a loaded
    /// `Image` whose pointer is null counts as no start image. `HasAsset` applies the same rule to
    /// the linked file.
    /// </summary>
    private bool HasStartImage => Keyframe.ImageMediaItemID is not null && Image is { IsMissing: false };
    private bool HasAsset => Keyframe.AssetMediaItemID is not null && Asset is { IsMissing: false };

    /// <summary>Whether the picture shows the clip rather than the still.</summary>
    private bool IsShowingClip => IsGenerated
        && OpenSection == ShotSection.AnimationAndEditing
        && HasAsset
        && !_isShowingStill;

    /// <summary>
    /// The lightbox only opens on the generated still. While the clip is on show, or with no usable
    /// start image, `Enlarge` does nothing and `OnParametersSet` shuts a lightbox that is open.
    /// </summary>
    private bool CanEnlarge => IsGenerated && !IsShowingClip && HasStartImage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once because three attributes depend on it. A null zone leaves both drag attributes
        // out, and the refusal message is set only when the zone is the one that takes start
        // images.
        var zone = DropZone;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-shot-picture");
        builder.AddAttribute(2, "data-drag-zone", zone);
        builder.AddAttribute(3, "data-drag-accepts", zone is null ? null : "media");
        builder.AddAttribute(4, "data-drag-refusal", zone == Forms.DragZones.Keyframe(Keyframe._id) ? "Keyframes take images" : null);
        builder.AddContent(5, Picture);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "vp-shot-picture-caption");
        builder.AddContent(8, Caption);
        builder.CloseElement();

        // The lightbox is drawn after the caption, and only while it is open. Its frame list is
        // rebuilt on every render, so a shot whose image disappears drops out of the list and
        // `ShownIndex` falls back to this shot.
        if (_isEnlarged)
        {
            var frames = Frames();
            var position = ShownIndex(frames);
            var shown = frames[position];
            builder.OpenComponent<EnlargedPicture>(9);
            builder.AddComponentParameter(10, "ID", EnlargedID);
            builder.AddComponentParameter(11, "Image", shown.Image);
            builder.AddComponentParameter(12, "Title", "Shot " + shown.Keyframe.ShotName() + " · " + FileName(shown.Image));
            builder.AddComponentParameter(13, "AccessibleName", "Start image of shot " + shown.Keyframe.ShotName());
            builder.AddComponentParameter(14, "Count", frames.Count);
            // Position counts from 1: the second of three frames gives Position 2 and Count 3.
            builder.AddComponentParameter(15, "Position", position + 1);
            // `Step` receives a signed offset and only moves `_shownID`; the re-render that
            // follows the callback then draws the new frame.
            builder.AddComponentParameter(16, "OnStep", EventCallback.Factory.Create<int>(this, Step));
            // Closing only clears the flag. `_shownID` stays as it is until the next `Enlarge`
            // resets it.
            builder.AddComponentParameter(17, "OnClose", EventCallback.Factory.Create(this, () => { _isEnlarged = false; }));
            builder.AddComponentParameter(18, "data-shot-id", shown.Keyframe._id);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Opens the lightbox on this shot's own frame, whatever frame was shown the last time it was
    /// open.
    /// </summary>
    private void Enlarge()
    {
        if (!CanEnlarge) return;
        _shownID = Keyframe._id;
        _isEnlarged = true;
    }

    /// <summary>Every keyframe of the storyboard that has something to look at, in the shot's place.</summary>
    /// <remarks>
    /// The other shots' images come from <see cref="MediaByID"/>; another shot whose image is
    /// missing is skipped, this shot never is.
    /// </remarks>
    private List<Frame> Frames()
    {
        // Frames follow the storyboard's Sequence order, so stepping moves through the shots in
        // order; with no storyboard, only this shot is inserted below. Example: shots A (sequence
        // 0, image present), this shot (1) and C (2, image missing) give [A, this], with this shot
        // at index 1.
        var frames = new List<Frame>();
        var isThisShotPlaced = false;
        foreach (var shot in Storyboard?.Keyframes.OrderBy(shot => shot.Sequence)
            ?? Enumerable.Empty<Keyframe>())
        {
            // This shot is matched by id and always gets a frame from the loaded `Image`, whether
            // or not `MediaByID` holds its image.
            if (shot._id == Keyframe._id)
            {
                isThisShotPlaced = true;

                // The loaded image, which includes a start image just picked.
                frames.Add(new Frame(Keyframe, Image));
                continue;
            }
            // Another shot needs a start image pointer that resolves in `MediaByID` to an item not
            // marked missing; otherwise it gets no frame and stepping passes over it.
            if (shot.ImageMediaItemID is { } imageID &&
                MediaByID is not null &&
                MediaByID.TryGetValue(imageID, out var image) && !image.IsMissing)
            {
                frames.Add(new Frame(shot, image));
            }
        }

        // This shot must be among them, and whatever is loaded for it is what is on show — the
        // storyboard is not reloaded when the image is attached or picked.
        if (!isThisShotPlaced) frames.Insert(0, new Frame(Keyframe, Image));
        return frames;
    }

    /// <summary>Where the frame shown now is in the frames. This shot, if that frame is gone.</summary>
    private int ShownIndex(List<Frame> frames)
    {
        // The frame on show is tracked by keyframe id rather than by index, so it stays on the
        // same picture when frames are added or removed around it. If that keyframe is no longer
        // listed, this shot's index is used instead; `Frames` always includes this shot, so the
        // result is never -1.
        var index = frames.FindIndex(frame => frame.Keyframe._id == _shownID);
        return index >= 0
            ? index
            : frames.FindIndex(frame => frame.Keyframe._id == Keyframe._id);
    }

    /// <summary>
    /// Moves the lightbox by a signed offset and wraps around. Adding Count before the modulo keeps
    /// the index positive when stepping back: with 3 frames at index 0, a step of -1 gives (0 - 1 +
    /// 3) % 3 = 2, the last frame, and at index 2 a step of +1 gives (2 + 1 + 3) % 3 = 0.
    /// </summary>
    private void Step(int by)
    {
        var frames = Frames();
        // A single frame has nowhere to step to, so the shown frame stays unchanged.
        if (frames.Count < 2) return;
        var shownIndex = ShownIndex(frames);
        _shownID = frames[(shownIndex + by + frames.Count) % frames.Count].Keyframe._id;
    }

    /// <summary>A double-click opens it; Enter and Space open the same button, and these follow.</summary>
    /// <remarks>
    /// A keyboard activation reports no detail, so the two openings are told apart by the
    /// count the browser gives the click rather than by two bindings.
    /// </remarks>
    private void EnlargeFromKeyboard(MouseEventArgs args)
    {
        // A mouse click reports a Detail of 1 or 2 and is ignored here, so with the mouse only
        // ondblclick opens the lightbox. Activating the button with Enter or Space gives 0 and
        // opens it here.
        if (args.Detail == 0) Enlarge();
    }

    /// <summary>
    /// Runs on every new set of parameters. The first check closes the lightbox as soon as
    /// enlarging is no longer possible. The second keeps the local state only while the same shot
    /// and section stay bound.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Enlarging needs something to enlarge; a lightbox is not left above a picture that
        // has just been taken away.
        if (!CanEnlarge) _isEnlarged = false;

        // Another shot, or another section, starts again on the still with the lightbox shut.
        if (Keyframe._id == _boundID && OpenSection == _seenSection) return;
        _boundID = Keyframe._id;
        _seenSection = OpenSection;
        // Clearing the still toggle brings the clip back in the animation section, and the
        // lightbox is closed.
        _isShowingStill = false;
        _isEnlarged = false;
    }

    /// <summary>What a drop onto this picture will become.</summary>
    private string? DropZone => IsGenerated && OpenSection != ShotSection.AnimationAndEditing
        ? Forms.DragZones.Keyframe(Keyframe._id)
        : Keyframe.AssetMediaItemID is not null
            ? null
            : Forms.DragZones.KeyframeAsset(Keyframe._id);

    /// <summary>The file's own name.</summary>
    private string MissingAssetName => Asset is not null ? FileName(Asset) : "The linked file";

    /// <summary>
    /// Only the file-name part of the item's relative path is shown, in titles, captions and the
    /// clip's accessible name.
    /// </summary>
    private static string FileName(MediaItem item) => MediaPaths.FileNameOf(item.RelativePath);

    /// <summary>What a supplied file there will be, named.</summary>
    private string SuppliedDropText => Keyframe.Source switch
    {
        KeyframeSource.ScreenRecording => "Drop the screen recording here",
        KeyframeSource.Recording => "Drop the recording here",
        _ => "Drop the file here",
    };

    /// <summary>
    /// Writes the drop hint only when the picture takes drops. The separator goes before the words,
    /// so a caption that already shows a name reads like "shot.png · Drop a start image here", and
    /// an empty separator gives the words alone.
    /// </summary>
    private RenderFragment DropWords(string separator) => builder =>
    {
        if (DropZone is { } zone)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "vp-shot-drop-words");
            builder.AddContent(22, separator);
            // The keyframe zone takes start images. The only other zone `DropZone` returns is the
            // linked-file one, which is worded as the clip.
            builder.AddContent(23, zone == Forms.DragZones.Keyframe(Keyframe._id) ? "Drop a start image here" : "Drop the clip here");
            builder.CloseElement();
        }
    };

    /// <summary>The thumbnails the picture shows.</summary>
    private RenderFragment Picture => builder =>
    {
        // Before generation, the picture shows the first of these that applies: the linked file, a
        // missing-file notice, the start image as a plain thumbnail that cannot be enlarged, or a
        // drop hint worded by the shot's source.
        if (!IsGenerated)
        {
            if (HasAsset)
            {
                AssetView(Asset!)(builder);
            }
            else if (Keyframe.AssetMediaItemID is not null)
            {
                // A file was attached and has since left the folder — moved, renamed or deleted
                // outside the app. The shot keeps its pointer; there is nothing to show but the fact.
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "vp-hint vp-shot-picture-empty vp-shot-picture-missing");
                builder.AddContent(26, MissingAssetName);
                builder.AddContent(27, " is not in the media folder");
                builder.CloseElement();
            }
            else if (HasStartImage)
            {
                builder.OpenComponent<MediaThumb>(28);
                builder.AddComponentParameter(29, "RelativePath", Image!.RelativePath);
                builder.AddComponentParameter(30, "Kind", Image.Kind);
                builder.AddComponentParameter(31, "AspectRatio", "16 / 9");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "class", "vp-hint vp-shot-picture-empty");
                builder.AddContent(34, SuppliedDropText);
                builder.CloseElement();
            }
            return;
        }

        // After generation, the clip replaces the still only under `IsShowingClip`, and this
        // return means no end image is drawn beside the clip.
        if (IsShowingClip)
        {
            AssetView(Asset!)(builder);
            return;
        }

        // The still is wrapped in a button so it can be enlarged by mouse or keyboard. The Start
        // chip is hidden from assistive technology because the button's label already names the
        // start image.
        if (HasStartImage)
        {
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "id", EnlargeID);
            builder.AddAttribute(38, "class", EnlargeID);
            builder.AddAttribute(39, "aria-label", "Enlarge the start image");
            builder.AddAttribute(40, "title", "Double-click or press Enter to enlarge");
            builder.AddAttribute(41, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enlarge));
            // This click binding is there only for keyboard activation; `EnlargeFromKeyboard`
            // ignores mouse clicks by their Detail.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnlargeFromKeyboard));
            builder.OpenComponent<MediaThumb>(43);
            builder.AddComponentParameter(44, "RelativePath", Image!.RelativePath);
            builder.AddComponentParameter(45, "Kind", Image.Kind);
            builder.AddComponentParameter(46, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "vp-keyframe-start vp-shot-chip");
            builder.AddAttribute(49, "aria-hidden", "true");
            builder.AddContent(50, "Start");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "vp-hint vp-shot-picture-empty");
            builder.AddContent(53, "No start image yet");
            builder.CloseElement();
        }

        // The shot's end image, shown for the shots before the last when there is one.
        if (EndImage is { IsMissing: false } end && HasNext)
        {
            // Drawn as a single image with an accessible label, while the visible chip is hidden
            // from assistive technology. Both show Number + 1, so for Number 2 the chip reads "End
            // · Shot 3".
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "vp-shot-end");
            builder.AddAttribute(56, "role", "img");
            builder.AddAttribute(57, "aria-label", $"End image: shot {Number + 1}'s image");
            builder.OpenComponent<MediaThumb>(58);
            builder.AddComponentParameter(59, "RelativePath", end.RelativePath);
            builder.AddComponentParameter(60, "Kind", end.Kind);
            builder.AddComponentParameter(61, "AspectRatio", "16 / 9");
            builder.CloseComponent();
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "vp-shot-chip vp-shot-end-chip");
            builder.AddAttribute(64, "aria-hidden", "true");
            builder.AddContent(65, "End · Shot ");
            builder.AddContent(66, Number + 1);
            builder.CloseElement();
            builder.CloseElement();
        }
    };

    /// <summary>The shot's file: a video that has an address plays in place, anything else is a thumbnail.</summary>
    private RenderFragment AssetView(MediaItem asset) => builder =>
    {
        // Only a video whose file query yields a URL becomes a player, with controls and only its
        // metadata loaded up front. A video without a URL, and every other kind of file, falls
        // through to the thumbnail.
        if (asset.Kind == FileKind.Video)
        {
            var url = Files.URLFor(asset.RelativePath);
            if (url is not null)
            {
                builder.OpenElement(67, "video");
                builder.AddAttribute(68, "class", "vp-shot-player");
                builder.AddAttribute(69, "controls");
                builder.AddAttribute(70, "preload", "metadata");
                builder.AddAttribute(71, "src", url);
                builder.AddAttribute(72, "aria-label", "Clip " + FileName(asset));
                builder.CloseElement();
                return;
            }
        }
        builder.OpenComponent<MediaThumb>(73);
        builder.AddComponentParameter(74, "RelativePath", asset.RelativePath);
        builder.AddComponentParameter(75, "Kind", asset.Kind);
        builder.AddComponentParameter(76, "AspectRatio", "16 / 9");
        builder.CloseComponent();
    };

    /// <summary>The row beneath the picture: the file, and what is done to it.</summary>
    private RenderFragment Caption => builder =>
    {
        // Before generation, the caption is about the shot's file: its name, the name of a missing
        // file, the start-image fallback with its use-as-file button, or "No file yet" with a link
        // button.
        if (!IsGenerated)
        {
            if (HasAsset)
            {
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "vp-hint vp-shot-picture-name");
                builder.AddAttribute(82, "title", FileName(Asset!));
                builder.AddContent(83, FileName(Asset!));
                builder.CloseElement();
            }
            else if (Keyframe.AssetMediaItemID is not null)
            {
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "vp-hint vp-shot-picture-name");
                builder.AddAttribute(86, "title", MissingAssetName);
                builder.AddContent(87, MissingAssetName);
                builder.CloseElement();
            }
            else if (HasStartImage && MediaByID is not null && SuppliedFileStills.IsAttachedAsStart(Keyframe, MediaByID))
            {
                // A supplied-file shot whose only picture is its start image: say so, and offer to
                // make that image its file, as the move does for such a shot alone.
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "id", StartImageFallbackID);
                builder.AddAttribute(90, "class", "vp-hint vp-shot-picture-name vp-shot-picture-fallback");
                builder.AddAttribute(91, "title", FileName(Image!));
                builder.AddContent(92, FileName(Image!));
                builder.AddContent(93, " is attached as this shot's start image, so the File section still says Missing.");
                builder.CloseElement();

                // The click only raises `OnUseStartImageAsFile`. A refusal comes back through the
                // `MoveError` parameter and is shown below as an alert.
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "type", "button");
                builder.AddAttribute(96, "id", UseAsFileID);
                builder.AddAttribute(97, "class", "vp-btn vp-btn-tiny vp-btn-primary");
                builder.AddAttribute(98, "disabled", IsBusy);
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnUseStartImageAsFile.InvokeAsync()));
                builder.AddContent(100, "Use it as this shot's file");
                builder.CloseElement();

                if (MoveError is not null)
                {
                    builder.OpenElement(101, "p");
                    builder.AddAttribute(102, "id", MoveErrorID);
                    builder.AddAttribute(103, "class", "vp-form-error vp-shot-picture-error");
                    builder.AddAttribute(104, "role", "alert");
                    builder.AddContent(105, MoveError);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "vp-hint vp-shot-picture-name");
                builder.AddContent(108, "No file yet");
                builder.CloseElement();
                // The link button is left out in the audio-and-transcription section, while the
                // text still says there is no file.
                if (OpenSection != ShotSection.AudioAndTranscription)
                {
                    builder.OpenElement(109, "button");
                    builder.AddAttribute(110, "type", "button");
                    builder.AddAttribute(111, "id", FilePickID);
                    builder.AddAttribute(112, "class", "vp-btn vp-btn-tiny");
                    builder.AddAttribute(113, "disabled", IsBusy);
                    builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPickAsset.InvokeAsync(FilePickID)));
                    builder.AddContent(115, "Link file…");
                    builder.CloseElement();
                }
            }
        }
        else if (IsShowingClip)
        {
            // With the clip on show, the caption names the clip and offers a button that sets
            // `_isShowingStill`. That keeps the still in place until the shot or section changes.
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "vp-hint vp-shot-picture-name");
            builder.AddAttribute(118, "title", FileName(Asset!));
            builder.AddContent(119, FileName(Asset!));
            builder.CloseElement();

            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "type", "button");
            builder.AddAttribute(122, "id", "vp-shot-show-start");
            builder.AddAttribute(123, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isShowingStill = true; }));
            builder.AddContent(125, "Show start image");
            builder.CloseElement();
        }
        else if (OpenSection == ShotSection.AnimationAndEditing)
        {
            // A name is shown only when both a start image and a clip pointer exist; otherwise the
            // empty string also drops the " · " separator. With a clip pointer set, `DropZone` is
            // null here, so no drop words follow; with none, the words read "Drop the clip here".
            var clip = HasStartImage && Keyframe.AssetMediaItemID is not null ? FileName(Image!) : "";
            builder.OpenElement(126, "span");
            builder.AddAttribute(127, "class", "vp-hint vp-shot-picture-name");
            builder.AddAttribute(128, "title", clip);
            builder.AddContent(129, clip);
            builder.AddContent(130, DropWords(clip.Length == 0 ? "" : " · "));
            builder.CloseElement();
            // Clear clip is offered whenever a clip pointer exists, even when the file it points
            // to is missing.
            if (Keyframe.AssetMediaItemID is not null)
            {
                builder.OpenElement(131, "button");
                builder.AddAttribute(132, "type", "button");
                builder.AddAttribute(133, "id", ClipClearID);
                builder.AddAttribute(134, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
                builder.AddAttribute(135, "disabled", IsBusy);
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearClip));
                builder.AddContent(137, "Clear clip");
                builder.CloseElement();
            }
        }
        else if (HasStartImage)
        {
            // A generated shot outside the animation section always has the keyframe drop zone, so
            // the words here read "Drop a start image here" after the image's name.
            builder.OpenElement(138, "span");
            builder.AddAttribute(139, "class", "vp-hint vp-shot-picture-name");
            builder.AddAttribute(140, "title", FileName(Image!));
            builder.AddContent(141, FileName(Image!));
            builder.AddContent(142, DropWords(" · "));
            builder.CloseElement();

            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "id", ImageChangeID);
            builder.AddAttribute(146, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(147, "disabled", IsBusy);
            // Passes its own id to `OnPickImage`, which is how a change is told apart from a first
            // pick.
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPickImage.InvokeAsync(ImageChangeID)));
            builder.AddContent(149, "Change…");
            builder.CloseElement();

            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "type", "button");
            builder.AddAttribute(152, "id", "vp-shot-image-clear");
            builder.AddAttribute(153, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(154, "aria-label", "Clear the start image");
            builder.AddAttribute(155, "disabled", IsBusy);
            // `ClearImage` also sets focus to move to the pick button that replaces these buttons
            // once the pointer is gone.
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearImage));
            builder.AddContent(157, "Clear");
            builder.CloseElement();
        }
        else if (Keyframe.ImageMediaItemID is not null)
        {
            // A start image that no longer resolves keeps its pointer, like an asset does.
            var name = Image is null ? "The start image" : FileName(Image);
            builder.OpenElement(158, "span");
            builder.AddAttribute(159, "class", "vp-hint vp-shot-picture-name");
            builder.AddAttribute(160, "title", name);
            builder.AddContent(161, name);
            builder.AddContent(162, " is not in the media folder");
            builder.AddContent(163, DropWords(" · "));
            builder.CloseElement();

            // Pick replaces the unresolved image and Clear drops the pointer. They reuse the ids
            // of the other branches, which never render at the same time as this one.
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "type", "button");
            builder.AddAttribute(166, "id", ImagePickID);
            builder.AddAttribute(167, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(168, "disabled", IsBusy);
            builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPickImage.InvokeAsync(ImagePickID)));
            builder.AddContent(170, "Pick…");
            builder.CloseElement();

            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "type", "button");
            builder.AddAttribute(173, "id", "vp-shot-image-clear");
            builder.AddAttribute(174, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(175, "aria-label", "Clear the start image");
            builder.AddAttribute(176, "disabled", IsBusy);
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearImage));
            builder.AddContent(178, "Clear");
            builder.CloseElement();
        }
        else
        {
            // With no start image pointer at all, the span holds only the drop words, "Drop a
            // start image here" since this branch always has the keyframe zone.
            builder.OpenElement(179, "span");
            builder.AddAttribute(180, "class", "vp-hint vp-shot-picture-name");
            builder.AddContent(181, DropWords(""));
            builder.CloseElement();

            builder.OpenElement(182, "button");
            builder.AddAttribute(183, "type", "button");
            builder.AddAttribute(184, "id", ImagePickID);
            builder.AddAttribute(185, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(186, "disabled", IsBusy);
            builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPickImage.InvokeAsync(ImagePickID)));
            builder.AddContent(188, "Pick…");
            builder.CloseElement();
        }
    };

    /// <summary>The element that takes focus once a clear has gone through.</summary>
    private string? _focusOnceCleared;

    /// <summary>Which shot, and which section, the picture's state belongs to.</summary>
    private Guid _boundID = Guid.Empty;
    private ShotSection? _seenSection;
    /// <summary>
    /// Set by the "Show start image" button to keep the still over the clip; cleared when the shot
    /// or section changes.
    /// </summary>
    private bool _isShowingStill;
    /// <summary>
    /// Whether the lightbox is open. Only `Enlarge` opens it; its close callback, `OnParametersSet`
    /// and the loss of an enlargeable still close it.
    /// </summary>
    private bool _isEnlarged;

    /// <summary>Which frame is on show in the lightbox.</summary>
    private Guid _shownID;

    /// <summary>One picture of the lightbox's sequence.</summary>
    private sealed record Frame(Keyframe Keyframe, MediaItem Image);

    /// <summary>
    /// Files turns a relative path into a playable URL for `AssetView`; Script runs the focus call
    /// after a clear.
    /// </summary>
    [Inject] private IFileQueries Files { get; set; } = null!;
    [Inject] private VideoProducerScript Script { get; set; } = null!;

    /// <summary>
    /// Waits for the parent to clear the image, then records where focus should go and asks for a
    /// render so that `OnAfterRenderAsync` can move it.
    /// </summary>
    private async Task ClearImage()
    {
        await OnClearImage.InvokeAsync();
        _focusOnceCleared = ImagePickID;
        StateHasChanged();
    }

    /// <summary>
    /// Follows the same sequence as `ClearImage`, for the clip, with its own focus target; the
    /// asset pointer is the one that must be gone.
    /// </summary>
    private async Task ClearClip()
    {
        await OnClearAsset.InvokeAsync();
        _focusOnceCleared = "vp-shot-clip-link";
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // On most renders nothing is pending and the method returns at once.
        if (_focusOnceCleared is not { } id) return;
        // Focus waits until the matching pointer is null, that is, until the parent has passed
        // back a keyframe without the cleared item. Until then the target stays pending across
        // renders.
        if ((id == ImagePickID ? Keyframe.ImageMediaItemID : Keyframe.AssetMediaItemID) is not null) return;
        // Cleared before the await, so the focus call is made only once, even if another render
        // runs while it is in progress.
        _focusOnceCleared = null;
        await Script.Invoke("focusElement", id);
    }
}
