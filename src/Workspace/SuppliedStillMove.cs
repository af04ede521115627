using System.Runtime.ExceptionServices;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

/// <summary>
/// Carries supplied still cards onto the linked files they name. Each
/// card's takes are set before the card itself is saved, so a card is
/// never saved ahead of the takes it names.
/// </summary>
/// <remarks>
/// Stranded takes are set first. Failures are collected and rethrown
/// after every card was tried; otherwise the number of cards saved with
/// their asset and without an image is returned.
/// </remarks>
internal static class SuppliedStillMove
{
    public static async Task<int> Run(
        StoryboardWorkspaceHandle handle,
        IMediaTakeCommands takes,
        IEnumerable<Guid> cardIDs)
    {
        // Without a storyboard, no take is set.
        if (handle.Storyboard is not { } storyboard)
        {
            return 0;
        }

        var mediaItems = handle.MediaByID.Values.ToList();
        var move = SuppliedFileStills.MoveToLinkedFile(storyboard, cardIDs, mediaItems);
        var failures = new List<Exception>();
        var isAnyTakeSet = false;

        // A failing take is collected and the loop goes on.
        foreach (var stranded in SuppliedFileStills.StrandedTakes(storyboard, mediaItems))
        {
            try
            {
                await takes.SetTake(stranded.MediaItemID, stranded.Take);
                isAnyTakeSet = true;
            }
            catch (Exception failure)
            {
                failures.Add(failure);
            }
        }

        foreach (var card in move.Cards)
        {
            try
            {
                // A failed take skips this card's remaining takes and its save, so the card is
                // never saved without its takes.
                foreach (var cardTake in move.Takes.Where(change => change.Take.Target.SubjectID == card._id))
                {
                    await takes.SetTake(cardTake.MediaItemID, cardTake.Take);
                    isAnyTakeSet = true;
                }

                await handle.UpdateKeyframe(card);
            }
            catch (Exception failure)
            {
                failures.Add(failure);
            }
        }

        // Runs before any rethrow, but only if some take was set.
        if (isAnyTakeSet)
        {
            await handle.ReloadMedia();
        }

        if (failures.Count == 1)
        {
            // A single failure is rethrown with its original stack trace.
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        if (failures.Count > 1)
        {
            throw new AggregateException(failures);
        }

        // Counts against the storyboard as read after the saves: a card counts only if its stored
        // copy keeps the asset and has no image.
        return move.Cards.Count(card =>
        {
            var saved = handle.Storyboard?.Keyframes.FirstOrDefault(saved => saved._id == card._id);
            return saved != null
                && saved.AssetMediaItemID == card.AssetMediaItemID
                && saved.ImageMediaItemID == null;
        });
    }
}
