using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Pages;

/// <summary>
/// The storyboard editing workspace page. It hosts a <see cref="StoryboardWorkspace"/> for the routed storyboard and binds its
/// media and chat panel widths and collapsed states to the panel memory. It captures the workspace so that outside presentation
/// changes to this storyboard can make the workspace re-fetch.
/// </summary>
[Route("/storyboards/{ID:guid}")]
public class StoryboardPage : ComponentBase, IDisposable
{
    #region " Parameters — injected "

    [Inject] private IErrorLogger Logger { get; set; } = default!;
    [Inject] private IWorkspacePanelMemory PanelMemory { get; set; } = default!;
    [Inject] private IStoryboardChatContentSource ChatSource { get; set; } = default!;
    [Inject] private IServiceProvider Provider { get; set; } = default!;

    #endregion

    #region " Fields "

    private StoryboardWorkspace? _workspace;
    private WorkspacePanelBinding _panels = null!;
    private PresentationChangeFollower _follower = null!;

    #endregion

    #region " Parameters "

    /// <summary>The storyboard being edited (the <c>{ID}</c> route segment).</summary>
    [Parameter]
    public Guid ID { get; set; }

    #endregion

    #region " Lifecycle "

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Built here rather than in a field initializer because injected properties are set only
        // before OnInitialized, and BuildRenderTree reads _panels on the first render.
        _panels = new WorkspacePanelBinding(PanelMemory);
        // The follower's callbacks go through InvokeAsync so they run on this component's renderer
        // dispatcher, where calling into _workspace and rendering are allowed.
        _follower = new PresentationChangeFollower(
            Provider,
            work => InvokeAsync(work),
            FollowOutsideChange,
            onDeleted: null,
            logger: Logger);
    }

    /// <summary>Re-fetches the workspace only when the changed presentation is this storyboard's.</summary>
    private Task FollowOutsideChange(TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model.Presentation changed)
    {
        // Changes to other storyboards' presentations are ignored. Before the reference capture
        // has run, _workspace is null and the change is dropped, not queued.
        return changed.StoryboardID == ID && _workspace is not null ? _workspace.FollowOutsideChange() : Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => _follower?.Dispose();

    #endregion

    #region " Render "

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-scope vp-page vp-workspace-page");

        __builder.OpenComponent<StoryboardWorkspace>(2);
        __builder.AddComponentParameter(3, "StoryboardID", ID);
        __builder.AddComponentParameter(4, "OnReveal", RevealCallback);
        __builder.AddComponentParameter(5, "ChatContent", ChatContentCallback);
        __builder.AddComponentParameter(6, "MediaWidth", _panels.MediaWidth);
        // Creating the callback with this page as receiver makes Blazor re-render the page after
        // the setter runs, so the stored width flows back into MediaWidth.
        __builder.AddComponentParameter(7, "MediaWidthChanged", EventCallback.Factory.Create<int>(this, _panels.SetMediaWidth));
        __builder.AddComponentParameter(8, "ChatWidth", _panels.ChatWidth);
        __builder.AddComponentParameter(9, "ChatWidthChanged", EventCallback.Factory.Create<int>(this, _panels.SetChatWidth));
        __builder.AddComponentParameter(10, "MediaCollapsed", _panels.MediaCollapsed);
        __builder.AddComponentParameter(11, "MediaCollapsedChanged", EventCallback.Factory.Create<bool>(this, _panels.SetMediaCollapsed));
        __builder.AddComponentParameter(12, "ChatCollapsed", _panels.ChatCollapsed);
        __builder.AddComponentParameter(13, "ChatCollapsedChanged", EventCallback.Factory.Create<bool>(this, _panels.SetChatCollapsed));
        // Assigns _workspace once the child component exists, which is what lets
        // FollowOutsideChange reach it.
        __builder.AddComponentReferenceCapture(14, __value => _workspace = (StoryboardWorkspace)__value);
        __builder.CloseComponent();

        __builder.CloseElement();
    }

    #endregion

#region " Reveal; chat content "

    /// <summary>The reveal callback the workspace raises, taken from <see cref="RevealCallbacks"/>.</summary>
    private EventCallback<string> RevealCallback
    {
        get { return RevealCallbacks.For(Provider, this); }
    }

    /// <summary>The chat-pane ambient-context slot — this screen's <see cref="StoryboardChatContext"/> content.</summary>
    private RenderFragment<StoryboardChatContext> ChatContentCallback
    {
        get { return ChatSource.ContentFor; }
    }

    #endregion
}
