/*
 * Shows one project folder that is not open: its name, its given path, and a status line. The
 * status line pairs a glyph with text chosen from the folder's status. The status also picks the
 * card's CSS classes and the line's style. Only a read failure or a folder with no presentation
 * gets a "Try again" button, which just raises OnTryAgain for the parent to act on.
 */
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

/// <summary>
/// The card for a project folder that could not be opened: its name, the path it was given, why it is not
/// open, and "Try again" where that may help.
/// </summary>
public class ProjectFolderCard : ComponentBase
{
    [Parameter, EditorRequired] public ProjectFolderState State { get; set; } = default!;
    [Parameter, EditorRequired] public string CardID { get; set; } = "";
    [Parameter] public EventCallback OnTryAgain { get; set; }

    /// <summary>
    /// Derived from the card id, for example "folder-1" gives "folder-1-state".
    /// </summary>
    private string StateLineID => $"{CardID}-state";

    /// <summary>
    /// Missing and NotAProject have fixed text and AlreadyOpen is built from the clash reason.
    /// Every other status, ReadingFailure included, falls to the unreadable line.
    /// </summary>
    private string StateText => State.Status switch
    {
        ProjectFolderStatus.Missing
            => "Folder not found. Clone or sync it and it opens on its own.",
        ProjectFolderStatus.AlreadyOpen
            => ProjectFolders.ClashLine(State.Reason),
        ProjectFolderStatus.NotAProject
            => "No presentation in that folder. A project folder holds presentation.json and the files beside it.",
        _
            => ProjectFolders.UnreadableLine(State),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", CardID);
        // The status name lowercased becomes a class, for example AlreadyOpen gives
        // vp-project-folder-alreadyopen.
        builder.AddAttribute(2, "class",
            $"vp-presentation-card vp-project-folder-card vp-project-folder-{State.Status.ToString().ToLowerInvariant()}");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "vp-presentation-card-title");
        builder.AddContent(5, ProjectFolders.NameOf(State));
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "vp-project-folder-path");
        builder.AddContent(9, State.Path);
        builder.CloseElement();
        builder.AddMarkupContent(10, " ");

        // A shape as well as a colour.
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "id", StateLineID);
        // A missing folder is styled as a hint; every other status as an error.
        builder.AddAttribute(13, "class",
            "vp-project-folder-state " + (State.Status == ProjectFolderStatus.Missing ? "vp-hint" : "vp-form-error"));
        // Missing gets its own folder glyph; every other status shares the warning glyph also used
        // by the file-problems callout.
        if (State.Status == ProjectFolderStatus.Missing)
        {
            builder.AddMarkupContent(14,
                "<svg class=\"vp-project-folder-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" "
                + "viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\">"
                + "<path d=\"M1.5 4.5v8a1 1 0 0 0 1 1h11a1 1 0 0 0 1-1V6a1 1 0 0 0-1-1H8L6.5 3h-4a1 1 0 0 0-1 1.5z\"></path>"
                + "<path d=\"M6.5 8.5h3\" stroke-dasharray=\"1.5 1.5\"></path>"
                + "</svg>");
        }
        else
        {
            builder.AddMarkupContent(15,
                "<svg class=\"vp-project-folder-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" "
                + "viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\">"
                + "<path d=\"M8 1.75l6.5 12H1.5z\"></path>"
                + "<path d=\"M8 6.5v3.25\"></path>"
                + "<path d=\"M8 11.75v.5\"></path>"
                + "</svg>");
        }
        builder.OpenElement(16, "span");
        builder.AddContent(17, StateText);
        builder.CloseElement();
        builder.CloseElement();

        // Missing and AlreadyOpen get no button; only these two statuses offer a retry.
        if (State.Status is ProjectFolderStatus.ReadingFailure or ProjectFolderStatus.NotAProject)
        {
            builder.OpenElement(18, "span");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "vp-btn vp-btn-tiny");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTryAgain));
            builder.AddContent(23, "Try again");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
