/*
 * Shows nothing for an empty list. Otherwise it shows the first problem, plus a count of the rest
 * behind a toggle that expands them in place. Each problem line offers the same actions: reveal
 * the file where the cascaded handle can, read the folder again, or open the chat. A failed reveal
 * or read-again leaves its message in a notice under the lines; the next attempt clears it. With
 * no handle, the actions do nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

/// <summary>
/// The notice naming the project files that could not be read: the first one shown, the rest behind
/// "Show all", each with "Reveal" where the workspace can, "Try again" and "Ask the agent to fix it".
/// </summary>
public class ProjectFileProblemsCallout : ComponentBase
{
    public const string ID = "vp-file-problems";

    [Parameter, EditorRequired]
    public IReadOnlyList<ProjectFileProblem> Problems { get; set; } = Array.Empty<ProjectFileProblem>();

    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    /// <summary>Raised after the folder has been asked to be read again, whether or not that worked.</summary>
    [Parameter]
    public EventCallback OnReadAgain { get; set; }

    /// <summary>
    /// Toggled by the "Show all" / "Show less" button; it only matters when there is more than one
    /// problem.
    /// </summary>
    private bool _isShowingAll;

    /// <summary>Why the last reveal or read-again failed, shown under the lines.</summary>
    private string? _notice;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returns before any element is opened, so an empty list leaves no markup at all.
        if (Problems.Count <= 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", ID);
        builder.AddAttribute(2, "class", "vp-callout vp-callout-critical vp-file-problems");
        builder.AddAttribute(3, "role", "alert");
        builder.AddMarkupContent(4,
            "<svg class=\"vp-callout-icon\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" "
            + "viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\">"
            + "<path d=\"M8 1.75l6.5 12H1.5z\"></path>"
            + "<path d=\"M8 6.5v3.25\"></path>"
            + "<path d=\"M8 11.75v.5\"></path>"
            + "</svg> ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "vp-file-problems-body");
        builder.AddContent(7, Line(Problems[0], 0));
        if (Problems.Count > 1)
        {
            builder.OpenElement(8, "p");
            builder.AddMarkupContent(9, "and ");
            // The count excludes the line already shown: 4 problems read "and 3 more".
            builder.AddContent(10, Problems.Count - 1);
            builder.AddMarkupContent(11, " more · ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "id", "vp-file-problems-show-all");
            builder.AddAttribute(15, "class", "vp-link-button");
            builder.AddAttribute(16, "aria-expanded", _isShowingAll ? "true" : "false");
            builder.AddAttribute(17, "aria-controls", "vp-file-problems-rest");
            builder.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _isShowingAll = !_isShowingAll));
            builder.AddContent(19, _isShowingAll ? "Show less" : "Show all");
            builder.CloseElement();
            builder.CloseElement();

            if (_isShowingAll)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "id", "vp-file-problems-rest");
                builder.AddAttribute(22, "class", "vp-file-problems-rest");
                // Starts at 1 because problem 0 is always rendered above the toggle.
                for (var position = 1; position < Problems.Count; position++)
                {
                    builder.AddContent(23, Line(Problems[position], position));
                }
                builder.CloseElement();
            }
        }
        if (_notice is not null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "id", "vp-file-problems-notice");
            builder.AddAttribute(26, "class", "vp-form-error");
            builder.AddContent(27, _notice);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The position goes into each button id, so the lines' buttons stay distinct, for example
    /// vp-file-problems-2-try-again.
    /// </summary>
    private RenderFragment Line(ProjectFileProblem problem, int position) => builder =>
    {
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "vp-file-problem");
        builder.AddAttribute(30, "data-file", problem.File);

        builder.OpenElement(31, "span");
        builder.AddContent(32, Sentence(problem));
        builder.CloseElement();

        // A missing handle makes this false, so "Reveal" is simply left out.
        if (Handle?.CanReveal == true)
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "id", $"{ID}-{position}-reveal");
            builder.AddAttribute(36, "class", "vp-link-button");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reveal(problem)));
            builder.AddContent(38, "Reveal");
            builder.CloseElement();
        }

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "id", $"{ID}-{position}-try-again");
        builder.AddAttribute(42, "class", "vp-link-button");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadAgain));
        builder.AddContent(44, "Try again");
        builder.CloseElement();
        builder.AddMarkupContent(45, " ");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "id", $"{ID}-{position}-ask");
        builder.AddAttribute(49, "class", "vp-link-button");
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskAgent));
        builder.AddContent(51, "Ask the agent to fix it");
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>The line shown for one problem, with the file as a person would call it.</summary>
    private static string Sentence(ProjectFileProblem problem)
        => $"{problem.FileForPeople}: {problem.Message}";

    private async Task Reveal(ProjectFileProblem problem)
    {
        // The storyboard is needed to turn the problem's file into a store path; without one the
        // click does nothing.
        if (Handle?.Storyboard is not { } storyboard)
        {
            return;
        }
        // Clears the previous notice, so only the latest failure is shown.
        _notice = null;
        try
        {
            await Handle.Reveal(TakeFileNames.StorePath(storyboard, problem.File));
        }
        catch (Exception failure)
        {
            // The failure becomes readable text for the notice instead of escaping the click
            // handler.
            _notice = RevealNotShownException.Describe(failure);
        }
    }

    private async Task ReadAgain()
    {
        // Returning here also skips OnReadAgain, which is raised only once a read has been
        // attempted.
        if (Handle is null)
        {
            return;
        }
        _notice = null;
        try
        {
            await Handle.ReadAgain();
        }
        catch (Exception failure)
        {
            _notice = $"Could not read the folder again: {failure.Message}";
        }
        // Runs after the catch, so listeners hear about a failed read as well as a successful one.
        await OnReadAgain.InvokeAsync();
    }

    /// <summary>
    /// Needs no notice, since it reports no failure; with no handle it does nothing.
    /// </summary>
    private void AskAgent() => Handle?.ShowChat();
}
