using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// A prompt for a take, ready to copy or send: its heading, its text, and the images to send with
/// it.
/// </summary>
public sealed record TakePrompt(string Title, string Text, IReadOnlyList<ImagePromptReference> References);

/// <summary>The prompts steps are made from, as they are to be given for the step's next take.</summary>
public static class TakePrompts
{
    /// <summary>
    /// The step's prompt with what was wrong with the step's earlier takes added, and the images to
    /// send with it where their files are on disk. A character, an outfit, a location, a view, a
    /// prop or a state gives its prompt as its record's prompt area composes it, with the same
    /// images; a shot's start image gives the prompt its Start image section shows, the frame
    /// prompt for a shot made from another image (none while that waits); a shot's clip gives its
    /// video prompt as the shot composes it, with its frames named and its sound wording taken out.
    /// Null where the record is gone, has no prompt, or the step is not made from one, such as a
    /// shot's supplied file.
    /// </summary>
    public static TakePrompt? For(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows,
        IReadOnlyList<string>? extraPromptLines)
    {
        if (!TakeTargets.Exists(storyboard, target))
        {
            return null;
        }

        var rowList = rows.ToList();
        var takes = rowList.Where(row => row.Take?.Target == target);

        if (Composed(storyboard, target, rowList, extraPromptLines) is { } composedPrompt)
        {
            return composedPrompt with { Text = TakeLessons.Append(composedPrompt.Text, takes) };
        }

        // Every other step with a prompt of its own is composed above, so only a shot's clip is left.
        if (target.Kind is not TakeTargetKind.Keyframe || Stored(storyboard, target) is not { } stored
            || string.IsNullOrWhiteSpace(stored.Prompt))
        {
            return null;
        }

        var shot = TakeTargets.KeyframeOf(storyboard, target)!;
        var composed = KeyframePromptComposer.ComposeVideo(storyboard, shot,
            new KeyframeImageNames(FileNameOnDisk(rowList, shot.ImageMediaItemID),
                FileNameOnDisk(rowList, KeyframeEndImage.Of(storyboard, shot))),
            extraPromptLines);

        return new TakePrompt(stored.Title, VideoPromptSound.Finish(TakeLessons.Append(composed.Text, takes)).Text, []);
    }

    /// <summary>
    /// The prompt of a character, an outfit, a location, a view, a prop, a state or a shot's start
    /// image as its record's prompt area composes it, with the images that area sends; null for a
    /// shot's clip or file, and for a start image whose frame prompt is still waiting.
    /// </summary>
    private static TakePrompt? Composed(Storyboard storyboard, TakeTarget target, List<MediaItem> rows,
        IReadOnlyList<string>? extraPromptLines)
    {
        var id = target.SubjectID;
        var style = ImagePromptReferences.OnDisk(rows, storyboard.BasePrompt.StyleReferenceMediaItemID, "style reference");
        var styleName = NameOf(style);

        switch (target.Kind)
        {
            case TakeTargetKind.Character:
                var sheet = storyboard.CharacterSheets.First(candidate => candidate._id == id);
                var title = Stored(storyboard, target)!.Value.Title;
                if (SheetSourceChoice.Saved(storyboard, sheet, rows) is { } source)
                {
                    var redraw = SheetRedrawComposer.Compose(storyboard, sheet, source, rows, extraPromptLines);
                    return new TakePrompt(title, redraw.Text, ImagePromptReferences.Of(rows, redraw.Attachments
                        .Select(attachment => attachment.Kind == PromptAttachmentKind.Image
                            ? attachment with { Label = "sheet to redraw" } : attachment)));
                }
                var starter = ImagePromptReferences.OnDisk(rows, sheet.StarterMediaItemID, "starter image");
                return new TakePrompt(title,
                    CharacterSheetPromptComposer.ComposeMain(storyboard, sheet,
                        styleName is null ? null : [styleName], NameOf(starter), extraPromptLines),
                    Present(starter, style));

            case TakeTargetKind.Place:
                var location = storyboard.Locations.First(candidate => candidate._id == id);
                return new TakePrompt(Stored(storyboard, target)!.Value.Title,
                    LocationPrompt.ForBackdrop(storyboard, location, styleName, extraPromptLines), Present(style));

            case TakeTargetKind.Thing:
                var prop = storyboard.Props.First(candidate => candidate._id == id);
                return new TakePrompt(Stored(storyboard, target)!.Value.Title,
                    PropPromptComposer.ComposeMain(storyboard, prop, styleName, extraPromptLines), Present(style));

            case TakeTargetKind.Picture:
                var pictureTitle = Stored(storyboard, target)!.Value.Title;
                if (storyboard.CharacterSheets.FirstOrDefault(owner => owner.Variants.Any(variant => variant._id == id)) is { } wearer)
                {
                    var mainSheet = ImagePromptReferences.OnDisk(rows, wearer.ReferenceMediaItemID, "main sheet");
                    return new TakePrompt(pictureTitle,
                        CharacterSheetPromptComposer.ComposeOutfit(storyboard, wearer, wearer.Variants.First(variant => variant._id == id),
                            NameOf(mainSheet) is { } mainName ? [mainName] : null, extraPromptLines),
                        Present(mainSheet));
                }
                if (storyboard.Locations.FirstOrDefault(place => place.Views.Any(view => view._id == id)) is { } place)
                {
                    var main = LocationPrompt.MainImageToAttach(place) is { } attached
                        ? ImagePromptReferences.OnDisk(rows, attached.MediaItemID, attached.Label)
                        : null;
                    return new TakePrompt(pictureTitle,
                        LocationPrompt.ForView(storyboard, place, place.Views.First(view => view._id == id),
                            NameOf(main), styleName, extraPromptLines),
                        Present(main, style));
                }
                var thing = TakeTargets.OwnerOfState(storyboard, id)!;
                var mainImage = ImagePromptReferences.OnDisk(rows, thing.ReferenceMediaItemID, PropLabels.Of(thing));
                return new TakePrompt(pictureTitle,
                    PropPromptComposer.ComposeState(storyboard, thing, TakeTargets.FindState(storyboard, id)!,
                        NameOf(mainImage), styleName, extraPromptLines),
                    Present(mainImage, style));

            case TakeTargetKind.KeyframeImage:
                var shot = TakeTargets.KeyframeOf(storyboard, target)!;
                var shotTitle = Stored(storyboard, target)!.Value.Title;
                if (StartImagePrompt.Decide(storyboard, shot, rows) is { Kind: not StartImagePromptKind.Unset } madeFrom)
                {
                    return madeFrom.Frame is { } frame
                        ? new TakePrompt(shotTitle, frame.Text, ImagePromptReferences.Of(rows, frame.Attachments))
                        : null;
                }
                var references = ImagePromptReferences.Of(rows, KeyframeReferenceImages.Of(storyboard, shot));
                return new TakePrompt(shotTitle,
                    KeyframeImagePromptComposer.Compose(storyboard, shot, [.. references.Select(reference => NameOf(reference)!)],
                        extraPromptLines),
                    references);

            default:
                return null;
        }
    }

    /// <summary>An image to send as the prompt names it: its file name and the part it plays.</summary>
    private static ReferenceImageName? NameOf(ImagePromptReference? reference) =>
        reference is null ? null : new ReferenceImageName(reference.RelativePath[(reference.RelativePath.LastIndexOf('/') + 1)..], reference.Label);

    /// <summary>The images whose files are on disk, in order.</summary>
    private static IReadOnlyList<ImagePromptReference> Present(params ImagePromptReference?[] references) =>
        references.OfType<ImagePromptReference>().ToList();

    /// <summary>The step's heading and the prompt its record stores; null for a step with no prompt of its own.</summary>
    private static (string Title, string Prompt)? Stored(Storyboard storyboard, TakeTarget target)
    {
        var id = target.SubjectID;

        switch (target.Kind)
        {
            case TakeTargetKind.Keyframe:
                var clipShot = TakeTargets.KeyframeOf(storyboard, target)!;
                return ("Video prompt for " + PromptRecords.Shot(clipShot).Name, clipShot.Prompt);

            case TakeTargetKind.KeyframeImage:
                var shot = TakeTargets.KeyframeOf(storyboard, target)!;
                return ("Image prompt for " + PromptRecords.Shot(shot).Name, shot.Prompt);

            case TakeTargetKind.Character:
                var sheet = storyboard.CharacterSheets.First(candidate => candidate._id == id);
                return ("Three-panel prompt for " + NameOr(sheet.Name, "the unnamed character"), sheet.PanelPrompt);

            case TakeTargetKind.Place:
                var location = storyboard.Locations.First(candidate => candidate._id == id);
                return ("Backdrop prompt for " + NameOr(location.Name, "the unnamed location"), location.BackdropPrompt);

            case TakeTargetKind.Thing:
                var prop = storyboard.Props.First(candidate => candidate._id == id);
                return ("Prop prompt for " + NameOr(prop.Name, "the unnamed prop"), prop.PropPrompt);

            case TakeTargetKind.Picture:
                foreach (var owner in storyboard.CharacterSheets)
                {
                    if (owner.Variants.FirstOrDefault(variant => variant._id == id) is { } variant)
                    {
                        return ($"Prompt for the {NameOr(variant.Outfit, "unnamed")} outfit of {NameOr(owner.Name, "the unnamed character")}",
                            variant.Prompt);
                    }
                }

                foreach (var place in storyboard.Locations)
                {
                    if (place.Views.FirstOrDefault(view => view._id == id) is { } view)
                    {
                        return ($"Prompt for the {NameOr(view.Name, "unnamed")} view of {NameOr(place.Name, "the unnamed location")}",
                            view.Prompt);
                    }
                }

                var thing = TakeTargets.OwnerOfState(storyboard, id)!;
                var state = TakeTargets.FindState(storyboard, id)!;
                return ($"Prompt for the {NameOr(state.Name, "unnamed")} state of {NameOr(thing.Name, "the unnamed prop")}",
                    state.Prompt);

            default:
                return null;
        }
    }

    /// <summary>The file name of the row with the ID, while its file is on disk.</summary>
    private static string? FileNameOnDisk(IEnumerable<MediaItem> rows, Guid? mediaItemID) =>
        mediaItemID is { } id && ReferenceImageFiles.OnDisk(rows, id) is { } row ? ReferenceImageFiles.NameOf(row) : null;

    /// <summary>The trimmed name, or the fallback where it is blank.</summary>
    private static string NameOr(string name, string fallback) =>
        string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
}
