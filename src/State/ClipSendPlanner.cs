using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.State;

/// <summary>
/// The clip path's own planning, which is not an image's: the prompt with its sound wording
/// taken out, names reserved for the clip and its further takes, and the draft to upgrade and
/// whether its upgrade window has passed.
/// </summary>
public sealed class ClipSendPlanner
{
    private readonly ImageSendPlanner imagePlanner;
    private readonly TimeProvider time;

    public ClipSendPlanner(ImageSendPlanner imagePlanner, TimeProvider time)
    {
        this.imagePlanner = imagePlanner;
        this.time = time;
    }

    /// <summary>
    /// Plans a clip: its prompt and the clip generation behind it, named with the rest of its
    /// takes. <paramref name="draftToMakeFull"/> upgrades that draft to full quality instead.
    /// </summary>
    public async Task<ClipPromptSend> Plan(Storyboard storyboard, IReadOnlyCollection<MediaItem> rows,
        string prompt, Keyframe shot, MediaItem? draftToMakeFull = null,
        IReadOnlyList<string>? soundRemovedEarlier = null)
    {
        TakeTarget target = new(TakeTargetKind.Keyframe, shot._id);

        // Sound wording is taken out before anything else, so the reserved record and the returned
        // send both carry the softened text rather than the caller's.
        var softened = VideoPromptSound.Finish(prompt);

        prompt = softened.Text;

        // Earlier removals come first, then this pass's. Case is ignored, so "Thunder" and
        // "thunder" stay once, in the form seen first.
        List<string> soundRemoved = (soundRemovedEarlier ?? []).Concat(softened.Removed)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // A target is always given here, so no piece is needed. Reservation throws when the
        // keyframe has left the storyboard.
        ImagePromptSend reservation =
            await imagePlanner.Plan(storyboard, rows, prompt, PromptRecords.Shot(shot), target, piece: null, references: []);
        // Null, a non-draft, or a draft with no generation task gives no upgrade.
        DraftUpgrade? upgrade = UpgradeOf(draftToMakeFull);
        // Upgrading a draft makes the full clip; otherwise the card's own quality is used.
        ClipQuality cardPass = draftToMakeFull is null ? shot.ClipQuality : ClipQuality.Full;

        // Automatic mode caps how many drafts are made.
        int? declared = cardPass is ClipQuality.Draft
                       && storyboard.BasePrompt.AutomaticMode
                           ? storyboard.BasePrompt.MaxDrafts
                           : null;
        // A blank or whitespace-only card value falls back to the base prompt's. The chosen value
        // is trimmed when sent.
        string madeWith = string.IsNullOrWhiteSpace(shot.VideoMadeWith)
            ? storyboard.BasePrompt.VideoMadeWith
            : shot.VideoMadeWith;

        // The picture the clip ends on.
        Guid? endImageId = KeyframeEndImage.Of(storyboard, shot);

        // A slot appears only when its id is set and its file is not on disk, with Start listed
        // before End.
        List<MissingFrame> missing =
        [
            .. new[] { Missing(rows, shot.ImageMediaItemID, "Start"), Missing(rows, endImageId, "End") }
                .OfType<MissingFrame>()
        ];

        // Only a capped draft pass takes several takes per draft. Every other pass takes one.
        int perDraft = declared is null ? 1 : storyboard.BasePrompt.TakesPerDraft;

        int further = declared is { } drafts ? PromisedTakes.FurtherNamesFor(drafts, perDraft) : 0;

        // Further names are reserved only when both frames are present. A send with a missing
        // frame gets null here, not an empty list.
        IReadOnlyList<ReservedTake>? furtherTakes = further > 0 && missing.Count == 0
            ? await imagePlanner.PlanFurtherTakes(storyboard, rows, target, further)
            : null;

        return new ClipPromptSend(prompt, reservation.Record, target, reservation.SaveAs,
            reservation.TakeNumber,
            Frame(rows, shot.ImageMediaItemID),
            Frame(rows, endImageId),
            ImagePromptReferences.Of(rows, KeyframeReferenceImages.Of(storyboard, shot)),
            GenerationLength.Of(shot, storyboard.BasePrompt),
            madeWith.Trim(), cardPass, shot.WithAudio,
            "16:9", upgrade, missing, declared,
            furtherTakes,
            soundRemoved,
            ShotCaptions.Lines(shot),
            perDraft);
    }

    /// <summary>A frame whose picture is not on disk, named by the file it wanted.</summary>
    private static MissingFrame? Missing(IReadOnlyCollection<MediaItem> rows, Guid? mediaItemId, string slot) =>
        mediaItemId is { } id && ReferenceImageFiles.OnDisk(rows, id) is null
            ? new(slot, rows.FirstOrDefault(candidate => candidate._id == id) is { } row
                ? ReferenceImageFiles.NameOf(row)
                : id.ToString())
            : null;

    /// <summary>
    /// The draft this generation fills in, or none. Only a draft with a generation task can be
    /// upgraded.
    /// </summary>
    private DraftUpgrade? UpgradeOf(MediaItem? draft)
    {
        MediaTake? take = draft?.Take;

        // Both conditions must hold. The task id is what the full-quality generation builds on.
        if (take is not { IsDraft: true } ||
            string.IsNullOrEmpty(take.GenerationTaskID))
        {
            return null;
        }

        // The task id cannot be null past the check above. The window is judged against the
        // injected clock, not the system clock.
        return new(take.GenerationTaskID!,
            DraftUpgradeWindow.IsPast(take.MadeAt, time.GetUtcNow()));
    }

    /// <summary>A frame's file, ready to send, labelled with its file name.</summary>
    private static ImagePromptReference? Frame(IEnumerable<MediaItem> rows, Guid? mediaItemId) =>
        ImagePromptReferences.OnDisk(rows, mediaItemId) is { } reference
            ? reference with { Label = reference.RelativePath[(reference.RelativePath.LastIndexOf('/') + 1)..] }
            : null;
}
