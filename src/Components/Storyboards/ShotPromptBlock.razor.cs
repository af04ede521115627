using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// A shot prompt: <see cref="CopyableBlock"/> (its distinguishing caption as the title, copy
/// button + body) with an always visible "why" hint. Rather than a collapsible wrap, the body
/// itself caps at <see cref="CappedLines"/> (or <see cref="TallLines"/> on a tall tile) and a
/// "Show all" button reveals the rest.
/// </summary>
public class ShotPromptBlock : ComponentBase
{
    /// <summary>
    /// How many lines the body shows on an ordinary tile before the "Show all" button appears.
    /// </summary>
    public const int CappedLines = 6;

    /// <summary>
    /// The same cap for a tall (display) tile.
    /// </summary>
    public const int TallLines = 21;

    private const int CharactersPerLine = 72;

    /// <summary>
    /// This stays set when Text changes. If the text drops under the cap, the button vanishes but
    /// BodyClass keeps is-showing-all.
    /// </summary>
    private bool _isShowingAll;

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    [EditorRequired]
    public string Text { get; set; } = "";

    [Parameter]
    public string? CopyAccessibleName { get; set; }

    [Parameter]
    [EditorRequired]
    public string Hint { get; set; } = "";

    [Parameter]
    public string? DescribedBy { get; set; }

    [Parameter]
    [EditorRequired]
    public string BodyID { get; set; } = "";

    [Parameter]
    public CopyButtonStyle CopyStyle { get; set; } = CopyButtonStyle.Primary;

    /// <summary>
    /// <see cref="ImagePromptReference"/>s passed on to <see cref="CopyableBlock"/> alongside
    /// <see cref="Text"/>; none by default.
    /// </summary>
    [Parameter]
    public Func<IReadOnlyList<ImagePromptReference>> SendReferences { get; set; } = () => Array.Empty<ImagePromptReference>();

    // Content ahead of the copy header / after the body.
    [Parameter]
    public RenderFragment? LeadingActions { get; set; }

    [Parameter]
    public RenderFragment? TrailingActions { get; set; }

    [Parameter]
    public TakeTarget? SendTarget { get; set; }

    [Parameter]
    public PromptRecord? SendRecord { get; set; }

    [Parameter]
    public ShotPiece? SendPiece { get; set; }

    // The data-hint value on the "why" hint paragraph, which stays visible in
    // <see cref="CopyableBlock"/>'s head.
    [Parameter]
    public string? HintMarker { get; set; }

    // Whether this shot's prompt block is a tall (display) tile's rather than an ordinary
    // one's.
    [Parameter]
    public bool IsTall { get; set; }

    private int CapLines => IsTall ? TallLines : CappedLines;

    // The cap class (or is-showing-all once expanded), plus the tall variant's class.
    private string BodyClass => (_isShowingAll ? "is-showing-all" : "vp-shot-prompt-capped")
        + (IsTall ? " vp-shot-prompt-tall" : "");

    // Estimated at CharactersPerLine characters per line; the browser's actual wrapping may
    // differ.
    private int LineCount
        => Text.ReplaceLineEndings("\n")
            .Split('\n')
            .Sum(line => Math.Max(1, (line.Length + CharactersPerLine - 1) / CharactersPerLine));

    private void Toggle() => _isShowingAll = !_isShowingAll;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor diffs by these sequence numbers, so each source position keeps its own fixed,
        // increasing literal. The hint fragment's 17 to 20 follow on from 16.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-shot-prompt-block");

        builder.OpenComponent<CopyableBlock>(2);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Text", Text);
        builder.AddComponentParameter(5, "CopyStyle", CopyStyle);
        builder.AddComponentParameter(6, "BodyID", BodyID);
        builder.AddComponentParameter(7, "DescribedBy", DescribedBy);
        builder.AddComponentParameter(8, "CopyAccessibleName", CopyAccessibleName);
        builder.AddComponentParameter(9, "BodyClass", BodyClass);
        builder.AddComponentParameter(10, "SendTarget", SendTarget);
        builder.AddComponentParameter(11, "SendRecord", SendRecord);
        builder.AddComponentParameter(12, "SendPiece", SendPiece);
        builder.AddComponentParameter(13, "SendReferences", SendReferences);
        builder.AddComponentParameter(14, "LeadingActions", LeadingActions);
        builder.AddComponentParameter(15, "TrailingActions", TrailingActions);
        builder.AddAttribute(16, "HeadHint", (RenderFragment)(hintBuilder =>
        {
            hintBuilder.OpenElement(17, "p");
            hintBuilder.AddAttribute(18, "class", "vp-hint vp-shot-prompt-hint");
            hintBuilder.AddAttribute(19, "data-hint", HintMarker);
            hintBuilder.AddContent(20, Hint);
            hintBuilder.CloseElement();
        }));
        builder.CloseComponent();

        // The button appears only when the estimate exceeds the cap. A single 500-character line
        // estimates (500 + 71) / 72 = 7 lines, which is over the ordinary cap of 6 but under the
        // tall cap of 21.
        if (LineCount > CapLines)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "id", BodyID + "-show-all");
            builder.AddAttribute(24, "class", "vp-link-button vp-shot-show-all");
            builder.AddAttribute(25, "aria-expanded", _isShowingAll ? "true" : "false");
            // This names the same BodyID handed to CopyableBlock, so BodyID needs to be unique on
            // the page. The button's id is derived from it as well.
            builder.AddAttribute(26, "aria-controls", BodyID);
            // Creating the callback with this as receiver re-renders the component after the
            // click, so BodyClass, aria-expanded and the label pick up the flipped state.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.AddContent(28, _isShowingAll ? "Show less" : $"Show all · {LineCount} lines");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
