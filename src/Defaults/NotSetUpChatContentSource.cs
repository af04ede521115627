using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// The empty chat panel for an application that did not supply chat content, so a package reference that
/// did not come with one renders nothing useful instead of nothing at all.
/// </summary>
public sealed class NotSetUpChatContentSource : IStoryboardChatContentSource
{
    /// <summary>What the Chat tab says where there is no chat.</summary>
    public static readonly RenderFragment NotSetUp = builder =>
    {
        // Sequence numbers are fixed literals, as Blazor's diffing expects. The inner fragment
        // numbers its own content from 0.
        builder.OpenComponent<EmptyState>(0);
        builder.AddAttribute(1, "Title", "Chat");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            // Text is a constant, so it is available here although declared below this static
            // field.
            content.AddContent(0, Text);
        }));
        builder.CloseComponent();
    };

    /// <summary>The visible text.</summary>
    public const string Text = "Chat is not set up in this app.";

    /// <summary>
    /// Every context gets the same fragment; the context is not read.
    /// </summary>
    public RenderFragment ContentFor(StoryboardChatContext context) => NotSetUp;
}
