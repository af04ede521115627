using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Blick.Workspace;

namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>The host's chat about a storyboard, rendered into the workspace's chat pane.</summary>
public interface IStoryboardChatContentSource
{
    RenderFragment ContentFor(StoryboardChatContext context);
}
