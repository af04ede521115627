using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The output shot's video prompt and its frames, worked out from the shot's working copy: the
/// start and end images the clip runs between, the shot it leads into, and the prompt with the
/// sounds taken out of it and the music it still speaks of.
/// </summary>
public partial class ShotClip
{
    /// <summary>Whether the shot names its own end image, rather than ending on the next shot's image.</summary>
    private bool HasOwnEndImage => Draft.EndImageMediaItemID is not null;

    /// <summary>
    /// Composes again only when another draft, storyboard or media map arrives; every keystroke in
    /// the shot gives a new draft, so the prompt follows what is typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Draft == _composedFrom.Draft && Storyboard == _composedFrom.Storyboard && MediaByID == _composedFrom.MediaByID)
        {
            return;
        }

        _composedFrom = (Draft, Storyboard, MediaByID);

        var (_, next) = KeyframeNeighbours.Of(Storyboard, Draft);
        _nextNumber = next is null ? null : KeyframeNeighbours.PositionOf(Storyboard, next).Number;

        _start = ImageOf(Draft.ImageMediaItemID);
        // The shot's own end image where it names one, else the next shot's start image.
        _end = ImageOf(KeyframeEndImage.Of(Storyboard, Draft));
        _endMissingText = EndMissingText();

        var composed = KeyframePromptComposer.ComposeVideo(Storyboard, Draft,
            new KeyframeImageNames(FileNameOf(_start), FileNameOf(_end)), Handle?.ExtraPromptLines);
        _composed = composed.Text;
        _soundRemoved = composed.Removed;
        _soundFlagged = composed.Flagged;
    }

    /// <summary>Why no end image is shown, or "" while one is.</summary>
    private string EndMissingText()
    {
        if (_end is not null)
        {
            return "";
        }

        if (HasOwnEndImage)
        {
            return "This shot's end image is not in the media folder.";
        }

        return _nextNumber is { } number
            ? $"No end image yet: shot {number} has no image."
            : "No end image: this is the last shot.";
    }

    /// <summary>The image's file name as the prompt names it; null for no image.</summary>
    private static string? FileNameOf(MediaItem? image) =>
        image is null ? null : MediaPaths.FileNameOf(image.RelativePath);
}
