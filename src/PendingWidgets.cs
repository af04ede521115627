// Stand-ins, until their issues bring them into the build, for the two widget types that
// VideoProducerBlick.GetWidgets names: the storyboard workspace (issue "Storyboard workspace and
// StoryboardPage") and the media pool (issue "Media pool and files"). Their own files are on the
// exclusion list in the csproj; each class here goes when its files come off it. Each renders a
// line saying it is not in this build yet.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Workspace
{
    /// <summary>Stands for the storyboard workspace until its files are built.</summary>
    public partial class StoryboardWorkspace : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            builder.AddMarkupContent(0, "<p class=\"vp-hint\">The storyboard workspace is not in this build yet.</p>");
    }
}

namespace TELTATRO.VideoProducerContext.Blick.Components.Media
{
    /// <summary>Stands for the media pool until its files are built.</summary>
    public class MediaPool : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            builder.AddMarkupContent(0, "<p class=\"vp-hint\">The media pool is not in this build yet.</p>");
    }
}
