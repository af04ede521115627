using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptSentences;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Writes the fix-up prompt: one change to a generated picture, such as a person drawn again from
/// their sheet, a new expression or new lighting, with everything else kept as it is. Fixing a
/// picture that is nearly right costs less than drawing it again and losing what was right.
/// </summary>
public static class FixUpPromptComposer
{
    /// <summary>What the picture being fixed is called among the attached images.</summary>
    public const string ImageLabel = "image to fix";

    /// <summary>
    /// The prompt for <paramref name="change"/> to the picture <paramref name="imageMediaItemID"/>,
    /// with the images it needs: the picture first, then the person's sheet where the change is
    /// about a person. Null while the change cannot be written yet: a change that needs words has
    /// none, or a change to a person names nobody.
    /// </summary>
    public static FixUpPrompt? Compose(Storyboard storyboard, FixUpChange change, Guid imageMediaItemID,
        IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();
        // Only the words count; the spaces around them are the field's, not the writer's.
        var words = change.Text.Trim();
        var isAboutPerson = change.Kind is FixUpKind.Redraw or FixUpKind.Expression;

        if (change.Kind is not FixUpKind.Redraw && words.Length == 0)
        {
            return null;
        }

        if (isAboutPerson && change.Person is null)
        {
            return null;
        }

        var image = Attachment(rowList, imageMediaItemID, ImageLabel, PromptAttachmentKind.Image, imageMediaItemID);
        var attachments = new List<PromptAttachment> { image };
        var lines = new List<string>
        {
            image.FileName.Length == 0
                ? "Edit the first attached image."
                : $"Edit the first attached image ({image.FileName}).",
        };

        // Who the change is made to, as the prompt names them; "the person" when their sheet is gone.
        var name = "the person";
        if (isAboutPerson)
        {
            var person = change.Person!;
            var sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == person.CharacterSheetID);
            var variant = person.CharacterVariantID is { } variantID
                ? sheet?.Variants.FirstOrDefault(candidate => candidate._id == variantID)
                : null;
            name = sheet is null ? name : sheet.FriendlyID;

            lines.Add("Change only one thing: " + (change.Kind is FixUpKind.Redraw
                ? $"redraw {name} exactly as their character sheet shows them."
                : EndSentence($"change {name}'s expression to {words}")));

            if (sheet is not null)
            {
                // An outfit's own picture pins the clothes as well as the face, so it is the one
                // attached where it is linked; otherwise the character's main sheet is.
                var outfitShown = variant?.MediaItemID is not null;
                var sheetImage = Attachment(rowList,
                    outfitShown ? variant!.MediaItemID : sheet.ReferenceMediaItemID,
                    outfitShown ? sheet.FriendlyID + " · " + variant!.Outfit.Trim() : sheet.FriendlyID,
                    PromptAttachmentKind.Character, sheet._id);
                attachments.Add(sheetImage);

                // The prompt only points at a sheet that goes with it; a missing one shows in the
                // attachment row instead.
                if (sheetImage.IsOnDisk)
                {
                    var outfit = outfitShown ? $" in the {variant!.Outfit.Trim()} outfit" : "";
                    lines.Add($"The second attached image ({sheetImage.FileName}) is {name}'s character sheet{outfit}: "
                        + (change.Kind is FixUpKind.Redraw
                            ? "match their face, hair, build and clothes to it."
                            : "keep their face as it is there."));
                }
            }
        }
        else
        {
            lines.Add("Change only one thing: " + (change.Kind is FixUpKind.Lighting
                ? EndSentence($"change the lighting to {words}")
                : EndSentence(words)));
        }

        lines.Add("Keep everything else exactly as it is: " + change.Kind switch
        {
            FixUpKind.Redraw => $"the framing, the setting, {name}'s pose and place in the picture, the other people, the lighting and the style.",
            FixUpKind.Expression => $"the framing, the setting, {name}'s pose, the other people, the lighting and the style.",
            FixUpKind.Lighting => "the framing, the setting, the people, their poses and expressions, and the style.",
            _ => "the framing, the setting, the people, their poses and expressions, the lighting and the style.",
        });

        // The storyboard's style, written out, so the tool does not drift from it while it changes the picture.
        if (!string.IsNullOrWhiteSpace(storyboard.BasePrompt.Style))
        {
            lines.Add("Style: " + EndSentence(storyboard.BasePrompt.Style.Trim()));
        }

        return new FixUpPrompt(string.Join("\n", lines), attachments);
    }

    /// <summary>
    /// An image to attach, by its media row: its file name where the row is known, and whether the
    /// file is on disk to attach.
    /// </summary>
    internal static PromptAttachment Attachment(IReadOnlyCollection<MediaItem> rows, Guid? mediaItemID, string label,
        PromptAttachmentKind kind, Guid subjectID)
    {
        var row = mediaItemID is { } id ? rows.FirstOrDefault(candidate => candidate._id == id) : null;

        return new PromptAttachment(mediaItemID, label)
        {
            Kind = kind,
            SubjectID = subjectID,
            FileName = row is null ? "" : ReferenceImageFiles.NameOf(row),
            IsOnDisk = row is { IsMissing: false },
        };
    }
}
