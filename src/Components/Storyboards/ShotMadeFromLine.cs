using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// "Made from" as a line above the change box on <c>/storyboards/{id}/shots/{shotId}</c>: a small reference
/// to the image the shot's change was made from, then the change text, so the text is read in that context.
/// There is no connector: the proximity above the box relates them. Named, not bare:
/// with the producer's name for the source and, on source drift or deletion, a mark and the recoverable
/// action in words.
/// </summary>
/// <remarks>
/// Presentational: the render shape is projected into a <see cref="MadeFromLine"/> and handed in.
/// The actions (Change, Clear, and the source/redo actions under drift) are buttons hoisted to the
/// parent: they ask, they do not create.
/// ShotName exists only for the button aria-labels (screen-readers list buttons out of context).
/// </remarks>
public class ShotMadeFromLine : ComponentBase
{
    /// <summary>The line's root id, also used as its class.</summary>
    public const string ID = "vp-shot-made-from";

    /// <summary>The change text element.</summary>
    public const string TextID = "vp-shot-made-from-text";

    /// <summary>The mark row of a drifted/deleted line.</summary>
    public const string StateID = "vp-shot-made-from-state";

    /// <summary>
    /// These ids are fixed strings, so they stay unique on a page only while one line renders
    /// there. RedoHintID must stay paired with the redo button, whose aria-describedby points at
    /// it.
    /// </summary>
    public const string RedoID = "vp-shot-made-from-redo";
    public const string RedoHintID = "vp-shot-made-from-redo-hint";
    public const string OpenSourceID = "vp-shot-made-from-open-source";
    public const string NotFromID = "vp-shot-made-from-not-from";
    public const string ChangeButtonID = "vp-shot-made-from-change";
    public const string ClearID = "vp-shot-made-from-clear";

    /// <summary>The shot's projected "made from" reader line.</summary>
    [Parameter, EditorRequired]
    public MadeFromLine Line { get; set; } = default!;

    /// <summary>Open this shot's change editor. Parent-hoisted (asks).</summary>
    [Parameter]
    public EventCallback OnChange { get; set; }

    /// <summary>Remove this shot's relationship. Parent-hoisted.</summary>
    [Parameter]
    public EventCallback OnClear { get; set; }

    /// <summary>Drift only: redo this change from the new source image. Parent-hoisted (asks).</summary>
    [Parameter]
    public EventCallback OnRedo { get; set; }

    /// <summary>Source not made yet: open the source shot. Parent-hoisted.</summary>
    [Parameter]
    public EventCallback OnOpenSource { get; set; }

    /// <summary>The shot's name, for the action buttons' aria-labels ("Change what shot 3 is made from").</summary>
    [Parameter, EditorRequired]
    public string ShotName { get; set; } = "";

    /// <summary>
    /// Sequence numbers are fixed per call site so the render diff can match elements across
    /// renders. Each branch owns its own range (thumb 6–9 or slot 10, drift 24–40, source-first
    /// 41–51, gone 52–54), so switching state replaces the old nodes rather than patching them.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", ID);
        __builder.AddAttribute(2, "class", ID);
        __builder.AddAttribute(3, "data-state", Line.Marker);
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "vp-shot-made-from-thumb");

        // The thumb container is always emitted. With no source image it holds an empty
        // aria-hidden slot instead of a thumbnail, so screen readers skip it.
        MediaItem? image = Line.SourceImage;

        if (image != null)
        {
            __builder.OpenComponent<TELTATRO.VideoProducerContext.Blick.Components.Media.MediaThumb>(6);
            __builder.AddComponentParameter(7, "RelativePath", image.RelativePath);
            __builder.AddComponentParameter(8, "Kind", image.Kind);
            // The thumbnail is always framed at 16:9, whatever the source image's own shape.
            __builder.AddComponentParameter(9, "AspectRatio", "16 / 9");
            __builder.CloseComponent();
        }
        else
        {
            __builder.AddMarkupContent(10, "<div class=\"vp-shot-reference-slot\" aria-hidden=\"true\"></div>");
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "vp-shot-made-from-body");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "id", TextID);
        __builder.AddAttribute(16, "class", TextID);
        // The full change text is also the title, so it can be read as a tooltip.
        __builder.AddAttribute(17, "title", Line.Text);
        __builder.AddContent(18, Line.Text);
        __builder.CloseElement();

        // A mark row shows only when Line.HasMark. Otherwise the "not made from" hint shows only
        // for a source not made from yet where the shot already has an image. With neither, the
        // body holds just the text.
        if (Line.HasMark)
        {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "id", StateID);
            __builder.AddAttribute(21, "class", StateID);
            // role="status" makes assistive tech announce the mark when it appears, without moving
            // focus.
            __builder.AddAttribute(22, "role", "status");
            __builder.AddAttribute(23, "data-state", Line.Marker);

            // Any state other than SourceReplaced and MakeSourceFirst falls to default and reads
            // as a deleted source, with no action button.
            switch (Line.State)
            {
                case MadeFromLineState.SourceReplaced:
                    __builder.OpenComponent<MetMark>(24);
                    __builder.AddComponentParameter(25, "IsMet", false);
                    __builder.AddComponentParameter(26, "Text", (
                        "Possibly out of date: shot " + Line.SourceName + "'s start image has changed since this was made."));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(27, "\n                        ");
                    __builder.OpenElement(28, "button");
                    __builder.AddAttribute(29, "type", "button");
                    __builder.AddAttribute(30, "id", RedoID);
                    __builder.AddAttribute(31, "class", "vp-link-button");
                    // The redo button is described by the hidden hint below, which tells
                    // screen-reader users that redo only shows the prompt.
                    __builder.AddAttribute(32, "aria-describedby", RedoHintID);
                    __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnRedo));
                    __builder.AddContent(34, "Redo from the new ");
                    __builder.AddContent(35, Line.SourceName);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(36, "\n                        ");
                    __builder.OpenElement(37, "span");
                    __builder.AddAttribute(38, "id", RedoHintID);
                    __builder.AddAttribute(39, "class", "vp-visually-hidden");
                    __builder.AddContent(40, "Shows the prompt. Nothing is made until you copy or send it.");
                    __builder.CloseElement();
                    break;
                case MadeFromLineState.MakeSourceFirst:
                    __builder.OpenComponent<MetMark>(41);
                    __builder.AddComponentParameter(42, "IsMet", false);
                    __builder.AddComponentParameter(43, "Text", "Make shot " + Line.SourceName + "'s start image first");
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(44, "\n                        ");
                    __builder.OpenElement(45, "button");
                    __builder.AddAttribute(46, "type", "button");
                    __builder.AddAttribute(47, "id", OpenSourceID);
                    __builder.AddAttribute(48, "class", "vp-link-button");
                    __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnOpenSource));
                    __builder.AddContent(50, "Open shot ");
                    __builder.AddContent(51, Line.SourceName);
                    __builder.CloseElement();
                    break;
                default:
                    __builder.OpenComponent<MetMark>(52);
                    __builder.AddComponentParameter(53, "IsMet", false);
                    __builder.AddComponentParameter(54, "Text", (
                        "Source is gone: the shot or image this was made from was deleted. Your change text is kept."));
                    __builder.CloseComponent();
                    break;
            }

            __builder.CloseElement();
        }
        else if (Line.State == MadeFromLineState.NotMade && Line.HasImageNow)
        {
            __builder.OpenElement(55, "p");
            __builder.AddAttribute(56, "id", NotFromID);
            __builder.AddAttribute(57, "class", "vp-hint");
            __builder.AddContent(58, "The image this shot has now was not made from ");
            __builder.AddContent(59, Line.SourcePhrase);
            __builder.AddContent(60, ".");
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\n    ");
        __builder.OpenElement(62, "span");
        __builder.AddAttribute(63, "class", "vp-shot-made-from-actions");
        __builder.OpenElement(64, "button");
        __builder.AddAttribute(65, "type", "button");
        __builder.AddAttribute(66, "id", ChangeButtonID);
        __builder.AddAttribute(67, "class", "vp-btn vp-btn-tiny");
        // The aria-label replaces the visible "Change…" for assistive tech and names the shot,
        // because buttons are often listed out of context. An empty ShotName reads "Change what
        // shot  is made from".
        __builder.AddAttribute(68, "aria-label", "Change what shot " + ShotName + " is made from");
        __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnChange));
        __builder.AddMarkupContent(70, "Change…");
        __builder.CloseElement();
        __builder.AddMarkupContent(71, "\n        ");
        __builder.OpenElement(72, "button");
        __builder.AddAttribute(73, "type", "button");
        __builder.AddAttribute(74, "id", ClearID);
        __builder.AddAttribute(75, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
        __builder.AddAttribute(76, "aria-label", "Clear what shot " + ShotName + " is made from");
        __builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClear));
        __builder.AddContent(78, "Clear");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
