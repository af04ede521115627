using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Which start image prompt a shot gets, and why there is none yet where there is none.</summary>
public enum StartImagePromptKind
{
    /// <summary>The shot is not made from another image: its prompt is composed from who and where and its words.</summary>
    Unset,

    /// <summary>The shot is made from another image, and the prompt that changes that image is ready.</summary>
    Composed,

    /// <summary>The image to start from is there, but no change is written, so there is nothing to ask for yet.</summary>
    ChangeNotWritten,

    /// <summary>The source shot has no start image on disk yet, so it has to be made first.</summary>
    MakeSourceFirst,

    /// <summary>The source shot or image no longer exists, so a new source is picked or the link cleared.</summary>
    SourceGone,
}

/// <summary>
/// A shot's start image prompt when the shot is made from another image: the kind decided, and the
/// prompt that changes the image to start from, null while it cannot be written yet.
/// </summary>
/// <param name="Kind">Which prompt the shot gets, or why it has none yet.</param>
/// <param name="Frame">The start-from-a-frame prompt with its images, the image to start from first; null unless <see cref="StartImagePromptKind.Composed"/>.</param>
public sealed record StartImagePrompt(StartImagePromptKind Kind, FixUpPrompt? Frame)
{
    /// <summary>What the image to start from is called among the attached images.</summary>
    public const string SourceLabel = "image to start from";

    /// <summary>
    /// Decides the shot's start image prompt. A shot that names no source is <see
    /// cref="StartImagePromptKind.Unset"/>. A source shot that is gone, or a source image that is
    /// gone or missing, is <see cref="StartImagePromptKind.SourceGone"/>; a source shot whose start
    /// image is not on disk is <see cref="StartImagePromptKind.MakeSourceFirst"/>; a blank change is
    /// <see cref="StartImagePromptKind.ChangeNotWritten"/>. Otherwise the prompt asks for the one change
    /// to the image to start from, the source shot's start image as it is now or the source image,
    /// with everything else kept, and the sheets of the people on screen attached after it so they
    /// stay themselves.
    /// </summary>
    public static StartImagePrompt Decide(Storyboard storyboard, Keyframe keyframe, IEnumerable<MediaItem> rows)
    {
        if (keyframe.MadeFromKeyframeID is null && keyframe.MadeFromMediaItemID is null)
        {
            return new StartImagePrompt(StartImagePromptKind.Unset, null);
        }

        var rowList = rows.ToList();
        Guid sourceImageID;
        Guid subjectID;
        if (keyframe.MadeFromKeyframeID is not null)
        {
            if (KeyframeMadeFrom.SourceShotOf(storyboard, keyframe) is not { } sourceShot)
            {
                return new StartImagePrompt(StartImagePromptKind.SourceGone, null);
            }

            if (sourceShot.ImageMediaItemID is not { } shotImageID || ReferenceImageFiles.OnDisk(rowList, shotImageID) is null)
            {
                return new StartImagePrompt(StartImagePromptKind.MakeSourceFirst, null);
            }

            sourceImageID = shotImageID;
            subjectID = sourceShot._id;
        }
        else
        {
            if (ReferenceImageFiles.OnDisk(rowList, keyframe.MadeFromMediaItemID!.Value) is null)
            {
                return new StartImagePrompt(StartImagePromptKind.SourceGone, null);
            }

            sourceImageID = keyframe.MadeFromMediaItemID.Value;
            subjectID = keyframe._id;
        }

        var change = keyframe.ChangeFromSource.Trim();
        if (change.Length == 0)
        {
            return new StartImagePrompt(StartImagePromptKind.ChangeNotWritten, null);
        }

        var source = FixUpPromptComposer.Attachment(rowList, sourceImageID, SourceLabel, PromptAttachmentKind.Image, subjectID);
        var sheets = KeyframeReferenceImages.Of(storyboard, keyframe)
            .Where(reference => reference.Kind == PromptAttachmentKind.Character)
            .Select(reference => FixUpPromptComposer.Attachment(rowList, reference.MediaItemID, reference.Label,
                reference.Kind, reference.SubjectID))
            .ToList();

        var lines = new List<string>
        {
            $"Edit the first attached image ({source.FileName}).",
            "Change only this: " + PromptSentences.EndSentence(change),
            "Keep everything else exactly as it is: the camera, the framing, the lighting, the room and where the people are.",
        };

        // The prompt only points at the sheets that go with it; a missing one shows in the
        // attachment row instead.
        var onDisk = sheets.Where(sheet => sheet.IsOnDisk).ToList();
        if (onDisk.Count > 0)
        {
            lines.Add("The other attached images are the character sheets of "
                + string.Join(", ", onDisk.Select(sheet => $"{sheet.Label} ({sheet.FileName})"))
                + ": keep each person exactly as their sheet shows them.");
        }

        if (!string.IsNullOrWhiteSpace(storyboard.BasePrompt.Style))
        {
            lines.Add("Style: " + PromptSentences.EndSentence(storyboard.BasePrompt.Style.Trim()));
        }

        return new StartImagePrompt(StartImagePromptKind.Composed,
            new FixUpPrompt(string.Join("\n", lines), [source, .. sheets]));
    }
}
