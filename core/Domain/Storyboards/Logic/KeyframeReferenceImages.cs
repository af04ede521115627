using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The images a shot's prompts attach besides its own frames.</summary>
public static class KeyframeReferenceImages
{
    /// <summary>
    /// The shot's reference images, in the order the start image section shows them: each person
    /// on screen as their outfit's picture where one is picked and linked, otherwise their sheet;
    /// then the place, as its view's picture where the shot uses a view, otherwise the location's
    /// reference image; then the storyboard's style reference, where one is chosen, called "style
    /// reference". A shot with no one on screen attaches no people, and links to records that no
    /// longer exist attach nothing.
    /// </summary>
    public static IReadOnlyList<PromptAttachment> Of(Storyboard storyboard, Keyframe shot)
    {
        var attachments = new List<PromptAttachment>();

        if (!shot.NoOneOnScreen)
        {
            foreach (var link in shot.Characters)
            {
                if (storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == link.CharacterSheetID) is not { } sheet)
                {
                    continue;
                }

                var outfit = link.CharacterVariantID is { } variantID
                    ? sheet.Variants.FirstOrDefault(variant => variant._id == variantID)
                    : null;
                var name = sheet.FriendlyID.Trim();
                attachments.Add(new PromptAttachment(outfit?.MediaItemID ?? sheet.ReferenceMediaItemID,
                    outfit?.MediaItemID is null ? name : name + " · " + outfit.Outfit.Trim())
                {
                    Kind = PromptAttachmentKind.Character,
                    SubjectID = sheet._id,
                });
            }
        }

        if (shot.LocationID is { } locationID
            && storyboard.Locations.FirstOrDefault(location => location._id == locationID) is { } place)
        {
            attachments.Add(KeyframeLocation.ViewOf(storyboard, shot) is { } view
                ? new PromptAttachment(view.MediaItemID, place.Name.Trim() + " · " + view.Name.Trim())
                {
                    Kind = PromptAttachmentKind.LocationView,
                    SubjectID = view._id,
                }
                : new PromptAttachment(place.ReferenceMediaItemID, place.Name.Trim())
                {
                    Kind = PromptAttachmentKind.Location,
                    SubjectID = place._id,
                });
        }

        if (storyboard.BasePrompt.StyleReferenceMediaItemID is { } styleID)
        {
            attachments.Add(new PromptAttachment(styleID, "style reference")
            {
                Kind = PromptAttachmentKind.BaseReferenceImage,
                SubjectID = storyboard._id,
            });
        }

        return attachments;
    }
}
