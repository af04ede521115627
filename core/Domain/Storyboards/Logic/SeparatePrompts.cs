using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// A crowded shot split into separate prompts, one for each person, one for the room and one for
/// the props, so each picture is made on its own and they are combined in the edit.
/// </summary>
public static class SeparatePrompts
{
    /// <summary>
    /// The most images one prompt attaches well; Runway's references take three, so a shot that
    /// needs more is made in pieces.
    /// </summary>
    private const int MostReferences = 3;

    /// <summary>
    /// Whether the shot asks for more images than one prompt attaches well: each person on screen,
    /// its place and each of its props count one.
    /// </summary>
    public static bool IsCrowded(Keyframe draft) =>
        (draft.NoOneOnScreen ? 0 : draft.Characters.Count) + (draft.LocationID is null ? 0 : 1) + draft.Props.Count
        > MostReferences;

    /// <summary>
    /// The shot's separate prompts: each person on screen on a plain background, the room empty,
    /// and the props on a plain background, each as the base prompt (with the project's extra
    /// lines), the piece and the writer's words, with its own images and the style reference to
    /// attach. Links to records that no longer exist are left out, and so is a piece with nothing
    /// in it.
    /// </summary>
    public static IReadOnlyList<SeparatePrompt> Of(Storyboard storyboard, Keyframe draft, IEnumerable<MediaItem> rows,
        IReadOnlyList<string>? extraPromptLines)
    {
        var rowList = rows.ToList();
        var basePrompt = BasePromptComposer.Compose(storyboard.BasePrompt, extraPromptLines);
        var references = KeyframeReferenceImages.Of(storyboard, draft);
        var style = references.Where(attachment => attachment.Kind == PromptAttachmentKind.BaseReferenceImage).ToList();
        var prompts = new List<SeparatePrompt>();

        if (!draft.NoOneOnScreen)
        {
            foreach (var link in draft.Characters)
            {
                if (storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == link.CharacterSheetID) is not { } sheet)
                {
                    continue;
                }

                var name = string.IsNullOrWhiteSpace(sheet.FriendlyID) ? sheet.Name.Trim() : sheet.FriendlyID.Trim();
                var outfit = link.CharacterVariantID is { } variantID
                    ? sheet.Variants.FirstOrDefault(variant => variant._id == variantID)
                    : null;
                var person = outfit is null || string.IsNullOrWhiteSpace(outfit.Outfit)
                    ? name
                    : $"{name} in the {outfit.Outfit.Trim()} outfit";

                prompts.Add(new SeparatePrompt
                {
                    Title = name,
                    Text = Join(basePrompt, person + " on a plain background, alone.", draft.Prompt),
                    Attachments = WithFiles(rowList, references
                        .Where(attachment => attachment.Kind == PromptAttachmentKind.Character
                            && attachment.SubjectID == sheet._id)
                        .Take(1)
                        .Concat(style)),
                    CharacterSheetID = sheet._id,
                });
            }
        }

        if (draft.LocationID is { } locationID
            && storyboard.Locations.FirstOrDefault(location => location._id == locationID) is { } place)
        {
            var room = KeyframeLocation.ViewOf(storyboard, draft) is { } view
                ? $"{place.Name.Trim()} · {view.Name.Trim()}"
                : place.Name.Trim();

            prompts.Add(new SeparatePrompt
            {
                Title = "The room",
                Text = Join(basePrompt, $"The room: {room}, empty, with no people in it.", draft.Prompt),
                Attachments = WithFiles(rowList, references
                    .Where(attachment => attachment.Kind is PromptAttachmentKind.Location or PromptAttachmentKind.LocationView)
                    .Concat(style)),
            });
        }

        var props = new List<string>();
        var nevers = new List<string>();
        var propImages = new List<PromptAttachment>();
        foreach (var link in draft.Props)
        {
            if (storyboard.Props.FirstOrDefault(prop => prop._id == link.PropID) is not { } prop)
            {
                continue;
            }

            var state = link.PropStateID is { } stateID
                ? prop.States.FirstOrDefault(candidate => candidate._id == stateID)
                : null;
            var label = state is null || string.IsNullOrWhiteSpace(state.Name)
                ? prop.Name.Trim()
                : $"{prop.Name.Trim()} ({state.Name.Trim()})";
            props.Add(label);
            propImages.Add(new PromptAttachment(state is null ? prop.ReferenceMediaItemID : state.MediaItemID, label)
            {
                Kind = PromptAttachmentKind.Prop,
                SubjectID = prop._id,
            });

            if (!string.IsNullOrWhiteSpace(prop.Never))
            {
                nevers.Add($"Never show of the {prop.Name.Trim()}: " + PromptSentences.EndSentence(prop.Never.Trim()));
            }
        }

        if (props.Count > 0)
        {
            prompts.Add(new SeparatePrompt
            {
                Title = "The props",
                Text = Join(basePrompt,
                    string.Join("\n", new[] { "The props on a plain background: " + string.Join(", ", props) + "." }.Concat(nevers)),
                    draft.Prompt),
                Attachments = WithFiles(rowList, propImages.Concat(style)),
                IsPropsAlone = true,
            });
        }

        return prompts;
    }

    /// <summary>The blocks that are not blank, trimmed, each apart.</summary>
    private static string Join(params string[] blocks) =>
        string.Join("\n\n", blocks.Select(block => block.Trim()).Where(block => block.Length > 0));

    /// <summary>The attachments with their file names and whether their files are on disk.</summary>
    private static IReadOnlyList<PromptAttachment> WithFiles(IReadOnlyCollection<MediaItem> rows,
        IEnumerable<PromptAttachment> attachments) =>
        attachments
            .Select(attachment =>
            {
                var row = attachment.MediaItemID is { } id ? rows.FirstOrDefault(candidate => candidate._id == id) : null;
                return attachment with
                {
                    FileName = row is null ? "" : ReferenceImageFiles.NameOf(row),
                    IsOnDisk = row is { IsMissing: false },
                };
            })
            .ToList();
}
