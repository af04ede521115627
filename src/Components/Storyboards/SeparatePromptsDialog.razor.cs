#pragma warning disable CA1506 // Avoid excessive class coupling

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Separate prompts for one shot: for each character, for the room and for the props, the base prompt with just
/// that piece (<seealso cref="SeparatePrompts"/>), each with its own Copy (or send) and the images to attach
/// with it; the pictures are combined in the edit.
/// </summary>
public partial class SeparatePromptsDialog : ComponentBase
{
    private const string PersonHint = "base prompt + this character on a plain background + your words. Paste with the images below.";
    private const string RoomHint = "base prompt + the room, empty + your words. Paste with the images below.";
    private const string PropsHint = "base prompt + the props on a plain background + your words. Paste with the images below.";

    private IReadOnlyList<SeparatePrompt> _prompts = Array.Empty<SeparatePrompt>();

    /// <summary>The shot's heading, shown in the dialog's title and in the copy buttons' names.</summary>
    [Parameter, EditorRequired]
    public string Heading { get; set; } = "";

    /// <summary>The open storyboard the shot belongs to.</summary>
    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    /// <summary>The shot whose prompt is split into separate prompts.</summary>
    [Parameter, EditorRequired]
    public Keyframe Draft { get; set; } = null!;

    /// <summary>Every media item the characters' images might come from.</summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    /// <summary>Closes the dialog.</summary>
    [Parameter, EditorRequired]
    public EventCallback OnClose { get; set; }

    /// <summary>Opens an attached image.</summary>
    [Parameter]
    public EventCallback<PromptAttachment> OnGoTo { get; set; }

    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    /// <summary>
    /// Injected as a provider so the hint can check whether an IImagePromptSender is registered;
    /// without one it offers Copy only.
    /// </summary>
    [Inject]
    private IServiceProvider Provider { get; set; } = null!;

    /// <summary>The record each separate prompt's send is filed under: the shot itself.</summary>
    private PromptRecord ShotRecord =>
        new(PromptRecordKind.Keyframe, Draft._id, "Shot " + Heading);

    private string CopyName(SeparatePrompt prompt)
    {
        return "Copy the " + PieceName(prompt.Title) + " prompt for shot " + Heading;
    }

    /// <summary>
    /// Turns a title that starts with "The " into a lowercase piece name for the copy button's
    /// accessible name, e.g. "The Room" gives "room"; any other title stays as it is.
    /// </summary>
    private static string PieceName(string title)
    {
        return title.StartsWith("The ", StringComparison.Ordinal)
            ? char.ToLowerInvariant(title[4]) + title[5..]
            : title;
    }

    protected override void OnParametersSet()
    {
        // Rebuilt on every parameter change so the prompts follow edits to the shot, storyboard or
        // media; without a workspace handle no extra prompt lines are passed.
        _prompts = SeparatePrompts.Of(Storyboard, Draft, MediaByID.Values, Handle?.ExtraPromptLines);
    }

    /// <summary>
    /// The id comes from the prompt's position, e.g. 0 gives "vp-shot-separate-0", and the
    /// attachment row adds "-images" to it.
    /// </summary>
    public static string BodyID(int position)
    {
        return "vp-shot-separate-" + position;
    }
}
