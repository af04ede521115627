// Stand-in, until its issue ("Storyboard workspace and StoryboardPage") brings it into the build,
// for the storyboard workspace, one of the widget types VideoProducerBlick.GetWidgets names. Its
// own files are on the exclusion list in the csproj; this class goes when they come off it. It
// renders a line saying it is not in this build yet.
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

