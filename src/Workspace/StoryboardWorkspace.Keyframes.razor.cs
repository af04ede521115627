/*
 * Handles keyframes in the storyboard workspace: it creates keyframes, adds them from images in
 * the selection, saves, moves and removes them, and runs the image and asset pickers. Every save
 * goes through _loop, mostly via StoryboardWrite, which turns an exception into the _callout text
 * instead of rethrowing it. Callers therefore check _storyboard.Keyframes afterwards to learn
 * whether a keyframe was actually added. The pickers keep their target or opener id in fields,
 * clear that state when they close, and then return focus to the opener button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

public partial class StoryboardWorkspace : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds a new dictionary with the item added instead of changing the old one in place, and an
    /// item with the same id replaces the earlier entry.
    /// </summary>
    private void Remember(MediaItem item) =>
        _mediaByID = new Dictionary<Guid, MediaItem>(_mediaByID) { [item._id] = item };

    /// <summary>The episode's last scene number, so the next keyframe continues it.</summary>
    private int LastScene() =>
        _storyboard?.Keyframes.OrderBy(keyframe => keyframe.Sequence).LastOrDefault()?.SceneNumber ?? 1;

    /// <summary>A new keyframe with the storyboard's youngest scene and the standard five seconds.</summary>
    private Keyframe NewKeyframe(Guid? imageID)
    {
        // The null-forgiving access requires callers to check _storyboard first, as AddKeyframe
        // and AddImagesToStoryboard do. Each call makes a fresh id, and the scene comes from the
        // keyframe with the highest Sequence, or is 1 when the storyboard has no keyframes.
        return new Keyframe
        {
            _id = Guid.NewGuid(),
            StoryboardID = _storyboard!._id,
            SceneNumber = LastScene(),
            DurationSeconds = 5,
            ImageMediaItemID = imageID,
        };
    }

    /// <summary>
    /// Runs a loop write and reports failure only through _callout. With a failure text of "Could
    /// not add the keyframe", a thrown message "timeout" becomes "Could not add the keyframe:
    /// timeout".
    /// </summary>
    private async Task StoryboardWrite(
        Func<StoryboardSaveLoop, Task> write, string failure)
    {
        if (_loop is null) return;
        // Clears the callout before each attempt, so a success removes the text left by an earlier
        // failure.
        _callout = null;
        try { await write(_loop); }
        catch (Exception exception) { _callout = failure + ": " + exception.Message; }
    }

    /// <summary>
    /// Saves this keyframe's record through the loop, then asks for the card
    /// pictures again.
    /// </summary>
    private async Task UpdateKeyframe(Keyframe keyframe)
    {
        await StoryboardWrite(
            loop => loop.WriteKeyframe(keyframe),
            "Could not save the keyframe");
        // Runs even when the write failed, because StoryboardWrite does not rethrow.
        _cardPictures?.Request();
    }

    /// <summary>
    /// Unlike UpdateKeyframe, this skips StoryboardWrite: an exception reaches the caller, the
    /// callout is left as it is, and the card pictures are requested only after a successful write.
    /// </summary>
    private async Task UpdateKeyframeForHandle(Keyframe keyframe)
    {
        if (_loop is null) return;

        await _loop.WriteKeyframe(keyframe);
        _cardPictures?.Request();
    }

    /// <summary>
    /// Sets _isStoryboardBusy for the length of one write, and the finally block clears it whether
    /// the write succeeds or fails.
    /// </summary>
    private async Task BusyStoryboardWrite(
        Func<StoryboardSaveLoop, Task> write, string failure)
    {
        _isStoryboardBusy = true;

        try
        {
            // Let Blazor render the busy shell before the round trip.
            await Task.Yield();
            await StoryboardWrite(write, failure);
        }
        finally
        {
            _isStoryboardBusy = false;
        }
    }

    /// <summary>
    /// The direction is passed unchanged to the loop, which decides how far and which way the
    /// keyframe moves.
    /// </summary>
    private Task MoveKeyframe((Guid KeyframeID, int Direction) move) =>
        BusyStoryboardWrite(
            loop => loop.MoveKeyframe(move.KeyframeID, move.Direction),
            "Could not move the keyframe");

    private Task RemoveKeyframe(Guid keyframeID) =>
        BusyStoryboardWrite(
            loop => loop.RemoveKeyframe(keyframeID),
            "Could not remove the keyframe");

    // ── adding keyframes ─────────────────────────────────────────────────────

    /// <summary>Asks for a keyframe with no image yet, at the end of the episode's last scene.</summary>
    private async Task AddKeyframe()
    {
        if (_storyboard is null) return;

        // The id is created here so the keyframe can be found again after the write.
        var keyframe = NewKeyframe(null);
        await BusyStoryboardWrite(
            loop => loop.AddKeyframes([keyframe]), "Could not add the keyframe");

        // Because StoryboardWrite swallows failures, finding the new id in _storyboard.Keyframes
        // is what shows the add succeeded. Only then does focus move to the new card's title.
        if (_storyboard.Keyframes.Any(kf => kf._id == keyframe._id))
            _rail?.FocusAfterRender(keyframe._id, "title");
    }

    /// <summary>
    /// A keyframe from every image in the selection, in the scene strip's
    /// order, at the end of the episode's last scene. The saving announces
    /// the outcome.
    /// </summary>
    private Task AddSelectionToStoryboard() => AddImagesToStoryboard(_selectedItems);

    /// <summary>
    /// One keyframe per image, in the order the owner sees them—the scene
    /// strip's name order—at the end of the episode's last scene. Items that
    /// are not images are not added.
    /// </summary>
    private async Task AddImagesToStoryboard(IReadOnlyList<MediaItem> items)
    {
        if (_storyboard is null) return;

        // Keeps only items of kind Image and sorts them by file name with the NaturalOrder
        // comparer, so the keyframes follow the same order as the scene strip.
        var images =
            items.Where(item => item.Kind == FileKind.Image)
                .OrderBy(item => MediaPaths.FileNameOf(item.RelativePath), NaturalOrder.Instance)
                .ToList();

        if (images.Count == 0)
        {
            _announcement = "Keyframes take images.";
            return;
        }

        // Each image is recorded in _mediaByID before the write, so card pictures and opener ids
        // can look up the new keyframes' images.
        foreach (var item in images) Remember(item);
        var keyframes = images.Select(image => NewKeyframe(image._id)).ToList();

        await BusyStoryboardWrite(
            loop => loop.AddKeyframes(keyframes),
            "Could not add the keyframes");

        // Counts the new keyframes that the storyboard now holds. After a failed write this count
        // is 0, and only the callout is shown.
        var added =
            keyframes.Count(keyframe =>
                _storyboard.Keyframes.Any(candidate => candidate._id == keyframe._id));
        if (added == 0) return; // the failure explains itself in the callout

        // The wording follows the count: 1 gives "1 keyframe added to the storyboard.", and 3
        // gives "3 keyframes added to the storyboard."
        _announcement = added == 1
            ? "1 keyframe added to the storyboard."
            : $"{added} keyframes added to the storyboard.";

        // Focus goes to the first keyframe in name order.
        _rail?.FocusAfterRender(keyframes[0]._id, "title");
    }

    private void PickKeyframeImage(Guid keyframeID) =>
        OpenPicker(new ImageTarget(DragDropKind.SetKeyframeImage, keyframeID));

    /// <summary>Opens the image picker for the target, with its opener's id.</summary>
    private void OpenPicker(ImageTarget target) => _pick.Open(target, PickerOpenerID(target));

    private async Task ImagePicked(IReadOnlyList<FileEntry> files)
    {
        // The target is read before the pick, because the pick may change _pick's state.
        var target = _pick.Target;
        // Snapshots the slot's image and the start image before the pick, so they can be compared
        // with the state afterwards.
        var imageBefore = target is null ? null : SlotImageOf(target);
        var startImageBefore = target?.Kind is DragDropKind.SetKeyframeImage
            ? StartImageOf(target.TargetID)
            : null;

        await _pick.ImagePicked(files);

        // Only keyframe targets compare the start image before and after the pick.
        if (target?.Kind is DragDropKind.SetKeyframeImage)
            AnnounceStartImageUnderClip(target.TargetID, startImageBefore);

        // If the slot's image changed, its opener's id changed with it
        // ("pick" and "change"), so focus goes to the opener's new id.
        if (target?.Kind is DragDropKind.SetCharacterStarter or DragDropKind.SetStyleReference)
        {
            // An unchanged image means the opener keeps its id, so focus is left alone.
            var after = SlotImageOf(target);
            if (after != imageBefore)
                _focusAfterRenderID = PickerOpenerID(target);
        }
    }

    /// <summary>
    /// Only the character starter and style reference slots report an image here, and every other
    /// kind gives null.
    /// </summary>
    private Guid? SlotImageOf(ImageTarget target) =>
        target.Kind switch
        {
            DragDropKind.SetCharacterStarter => _storyboard?.CharacterSheets
                .FirstOrDefault(sheet => sheet._id == target.TargetID)?.StarterMediaItemID,
            DragDropKind.SetStyleReference => _storyboard?.BasePrompt.StyleReferenceMediaItemID,
            _ => null,
        };

    /// <summary>
    /// Closes the picker and returns focus to its opener.
    /// </summary>
    private async Task CancelPicker()
    {
        // Cancel returns the opener id. StateHasChanged is called before the script focuses that
        // element.
        var opener = _pick.Cancel();
        StateHasChanged();
        if (opener is not null)
            await Script.Invoke("focusElement", opener);
    }

    /// <summary>
    /// Gives null while no storyboard is loaded.
    /// </summary>
    private string? UsesOf(IReadOnlyList<Guid> mediaIDs) =>
        _storyboard is null ? null : MediaUsesLine.For(_storyboard, mediaIDs);

    /// <summary>
    /// The picker's opener button's stable address: a prefix for the slot,
    /// then "change" if the slot shows a known image, else "pick".
    /// </summary>
    private string? PickerOpenerID(ImageTarget target)
    {
        if (_storyboard is null) return null;
        // Each kind pairs an id prefix with the image its slot shows. For a keyframe,
        // ToString("N") writes the id as 32 hex digits without hyphens, giving for example "kf-<32
        // hex digits>-change".
        var (prefix, imageID) = target.Kind switch
        {
            DragDropKind.SetKeyframeImage => ("kf-" + target.TargetID.ToString("N") + "-",
                _storyboard.Keyframes.FirstOrDefault(kf => kf._id == target.TargetID) is { } keyframe
                    ? KeyframeCardPicture.ShownOn(keyframe, _mediaByID)
                    : (Guid?)null),
            DragDropKind.SetCharacterImage =>
                ("ch-" + target.TargetID.ToString("N") + "-",
                    _storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == target.TargetID)
                        ?.ReferenceMediaItemID),
            DragDropKind.SetCharacterStarter =>
                ("ch-" + target.TargetID.ToString("N") + "-starter-",
                    _storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == target.TargetID)?.StarterMediaItemID),
            DragDropKind.SetVariantImage =>
                ("var-" + target.TargetID.ToString("N") + "-",
                    _storyboard.CharacterSheets.SelectMany(sheet => sheet.Variants).FirstOrDefault(variant => variant._id == target.TargetID)?.MediaItemID),
            DragDropKind.SetLocationImage =>
                ("loc-" + target.TargetID.ToString("N") + "-",
                    _storyboard.Locations.FirstOrDefault(location => location._id == target.TargetID)?.ReferenceMediaItemID),
            DragDropKind.SetLocationViewImage =>
                ("locview-" + target.TargetID.ToString("N") + "-",
                    _storyboard.Locations.SelectMany(location => location.Views).FirstOrDefault(view => view._id == target.TargetID)?.MediaItemID),
            DragDropKind.SetPropImage =>
                (Components.Props.PropIDs.Prefix(target.TargetID),
                    _storyboard.Props.FirstOrDefault(prop => prop._id == target.TargetID)?.ReferenceMediaItemID),
            DragDropKind.SetPropStateImage =>
                (Components.Props.PropIDs.StatePrefix(target.TargetID),
                    TakeTargets.FindState(_storyboard, target.TargetID)?.MediaItemID),
            DragDropKind.SetStyleReference =>
                ("bp-style-", _storyboard.BasePrompt.StyleReferenceMediaItemID),
            _ => ("", (Guid?)null),
        };
        // Kinds with no case in the switch get an empty prefix and no opener id.
        if (prefix.Length == 0) return null;
        // The id ends in "change" only when the image id is known in _mediaByID and that item is
        // not missing. An unknown or missing image gives "pick".
        var set = imageID is { } id && _mediaByID.TryGetValue(id, out var item) && !item.IsMissing;
        return prefix + (set ? "change" : "pick");
    }

    /// <summary>
    /// Opens the asset picker for the keyframe and remembers its opener.
    /// </summary>
    private void PickKeyframeAsset(Guid keyframeID, string openerID)
    {
        // A non-null _assetPickID is what marks the asset picker as open, and the opener id is
        // kept for returning focus when it closes.
        _assetPickID = keyframeID;
        _assetOpenerID = openerID;
    }

    /// <summary>
    /// Says "Pick the clip" only when the keyframe is found and its making is Generated. Otherwise,
    /// including when no keyframe matches, it says "Pick the file".
    /// </summary>
    private string? AssetPickerTitle => _assetPickID is { } id &&
                                        _storyboard?.Keyframes.FirstOrDefault(keyframe => keyframe._id == id) is { } keyframe &&
                                        KeyframeMakings.Of(keyframe) == KeyframeMaking.Generated
        ? "Pick the clip"
        : "Pick the file";

    private async Task CancelAssetPicker()
    {
        // Copies the opener before clearing the fields, so focus can still return to it.
        var opener = _assetOpenerID;
        _assetPickID = null;
        _assetOpenerID = null;
        StateHasChanged();
        if (opener is not null)
            await Script.Invoke("focusElement", opener);
    }

    private async Task AssetPicked(IReadOnlyList<FileEntry> files)
    {
        var keyframeID = _assetPickID;
        // Picker state is cleared first, so the picker closes even when no file was picked or the
        // storyboard is gone.
        _assetPickID = null;
        _assetOpenerID = null;
        if (keyframeID is null || _storyboard is null || files.Count == 0) return;

        try
        {
            // Only the first file is used, and a null item means nothing is assigned.
            var item = await _pick.PickedItem(files[0]);
            if (item is not null)
                await AssignAsset(keyframeID.Value, item);
        }
        catch (Exception exception)
        {
            // The exception is logged and shown in the callout instead of being rethrown.
            Logger.AddToErrorLog(exception, "Could not set a picked asset.");
            _callout = "Could not set the asset: " + exception.Message;
        }
    }

    /// <summary>
    /// Gives null for a null id or an id not yet recorded in _mediaByID.
    /// </summary>
    private MediaItem? MediaOf(Guid? mediaItemID) =>
        mediaItemID is { } id && _mediaByID.TryGetValue(id, out var media) ? media : null;

    private string CharacterTargetName
    {
        get
        {
            if (_storyboard is null) return "";
            // Resolve is given the ids of the current sheets, and a null result gives an empty
            // name.
            var sheetID = CurrentCardTracker.Resolve(
                _currentCards.CurrentCharacterID,
                _storyboard.CharacterSheets.Select(sheet => sheet._id));
            if (sheetID is null) return "";
            var sheet = _storyboard.CharacterSheets.First(candidate => candidate._id == sheetID);
            // A sheet with no usable name is called "the unnamed character".
            return MediaPickFlow.NameOr(sheet.Name, "the unnamed character");
        }
    }
}
