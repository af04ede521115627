using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// The pictures a target's result is made from, as the storyboard stands now. Kept with a copied
/// prompt, they tell later whether the result was made from a picture that has been replaced since.
/// </summary>
public static class TakeSources
{
    /// <summary>
    /// The media rows the target's result is made from: the style reference for every picture; for
    /// an outfit, a view or a state also the picture of the character, location or prop it belongs
    /// to; for a shot's start image the picture it is made from and the pictures of who and where it
    /// shows; for a shot's clip its start and end images. Empty where the target is gone.
    /// </summary>
    public static IReadOnlyList<Guid> Of(Storyboard storyboard, TakeTarget target)
    {
        if (!TakeTargets.Exists(storyboard, target))
        {
            return [];
        }

        var sources = new List<Guid?>();
        var id = target.SubjectID;

        switch (target.Kind)
        {
            case TakeTargetKind.Keyframe or TakeTargetKind.KeyframeVideo:
                var clipShot = TakeTargets.KeyframeOf(storyboard, target)!;
                sources.Add(clipShot.ImageMediaItemID);
                sources.Add(KeyframeEndImage.Of(storyboard, clipShot));
                break;

            case TakeTargetKind.KeyframeImage:
                var shot = TakeTargets.KeyframeOf(storyboard, target)!;
                sources.Add(storyboard.BasePrompt.StyleReferenceMediaItemID);
                sources.Add(shot.MadeFromMediaItemID);
                sources.AddRange(shot.Characters.Select(link => CharacterPicture(storyboard, link)));
                sources.Add(KeyframeLocation.ViewOf(storyboard, shot)?.MediaItemID
                    ?? storyboard.Locations.FirstOrDefault(location => location._id == shot.LocationID)?.ReferenceMediaItemID);
                break;

            case TakeTargetKind.Picture:
                sources.Add(storyboard.BasePrompt.StyleReferenceMediaItemID);
                sources.Add(storyboard.CharacterSheets.FirstOrDefault(sheet => sheet.Variants.Any(variant => variant._id == id))?.ReferenceMediaItemID
                    ?? storyboard.Locations.FirstOrDefault(location => location.Views.Any(view => view._id == id))?.ReferenceMediaItemID
                    ?? TakeTargets.OwnerOfState(storyboard, id)?.ReferenceMediaItemID);
                break;

            case TakeTargetKind.Character or TakeTargetKind.Place or TakeTargetKind.Thing:
                sources.Add(storyboard.BasePrompt.StyleReferenceMediaItemID);
                break;
        }

        return [.. sources.OfType<Guid>().Distinct()];
    }

    /// <summary>The picture a person in a shot is drawn from: their outfit's where it has one, else their sheet's.</summary>
    private static Guid? CharacterPicture(Storyboard storyboard, KeyframeCharacter link)
    {
        var sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == link.CharacterSheetID);
        var outfit = sheet?.Variants.FirstOrDefault(variant => variant._id == link.CharacterVariantID);

        return outfit?.MediaItemID ?? sheet?.ReferenceMediaItemID;
    }
}
