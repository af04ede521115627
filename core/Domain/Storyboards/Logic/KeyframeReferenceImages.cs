using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The images a shot's prompts attach besides its own frames.</summary>
public static class KeyframeReferenceImages
{
    /// <summary>The storyboard's style reference, where one is chosen, called "style reference".</summary>
    public static IReadOnlyList<PromptAttachment> Of(Storyboard storyboard, Keyframe shot) =>
        storyboard.BasePrompt.StyleReferenceMediaItemID is { } styleID
            ?
            [
                new PromptAttachment(styleID, "style reference")
                {
                    Kind = PromptAttachmentKind.BaseReferenceImage,
                    SubjectID = storyboard._id,
                },
            ]
            : [];
}
