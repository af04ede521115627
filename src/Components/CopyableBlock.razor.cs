using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// A named pasteable: header row (Title + HeadHint + copy buttons) over a
/// &lt;pre&gt; holding the document itself. Strip the chrome and what remains
/// is exactly what the copy control puts on the clipboard.
///
/// When a send target or record is given, a "Send to Weiß" button is rendered
/// beside the copy button.
///
/// Example:
/// <code>
/// &lt;CopyableBlock Title="North Star" Text="@document.Body" CopyStyle="..."&gt;
///     &lt;HeadHint&gt;Paste where you keep project context.&lt;/HeadHint&gt;
///     &lt;LeadingActions&gt;&lt;Button IconName="refresh"&gt;Regenerate&lt;/Button&gt;&lt;/LeadingActions&gt;
/// &lt;/CopyableBlock&gt;
/// </code>
/// </summary>
public class CopyableBlock : ComponentBase {
    /// <summary>
    /// The pasteable document. No numeral, no indent, no rule inside.
    /// </summary>
    [Parameter, EditorRequired] public string Text { get; set; } = "";

    /// <summary>
    /// References handed to the send button. Collection panels bind
    /// whatever they have selected.
    /// </summary>
    [Parameter] public Func<IReadOnlyList<ImagePromptReference>> SendReferences { get; set; }
        = () => [];

    /// <summary>
    /// The label of what you are copying: "Shot 3/03 prompt", "North Star",
    /// "Assist prompt". Default "Ready to paste".
    /// </summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Copy button style, also passed to the send button.</summary>
    [Parameter] public CopyButtonStyle CopyStyle { get; set; }

    /// <summary>When present, also renders a visible "Send to Weiß" button.</summary>
    [Parameter] public TakeTarget? SendTarget { get; set; }

    /// <summary>
    /// Handed to the send button; together with SendTarget, this decides whether the send button
    /// renders.
    /// </summary>
    [Parameter] public PromptRecord? SendRecord { get; set; }

    /// <summary>
    /// Passed through only; on its own it does not make the send button render.
    /// </summary>
    [Parameter] public ShotPiece? SendPiece { get; set; }

    /// <summary>Context note rendered beside the title ("Paste where you keep project context.").</summary>
    [Parameter] public RenderFragment? HeadHint { get; set; }

    /// <summary>id on the &lt;pre&gt;; also the prefix of the send button's id.</summary>
    [Parameter] public string? BodyID { get; set; }

    /// <summary>Extra class on the &lt;pre&gt;, e.g. "motion-track".</summary>
    [Parameter] public string? BodyClass { get; set; }

    /// <summary>aria-describedby for the body (the context blurb's id).</summary>
    [Parameter] public string? DescribedBy { get; set; }

    /// <summary>Copy button accessible name: "Copy Shot 3/03 prompt". Default "Copy " + title.</summary>
    [Parameter] public string? CopyAccessibleName { get; set; }

    /// <summary>Forwarded from the copy button after a successful copy.</summary>
    [Parameter] public EventCallback OnCopied { get; set; }

    /// <summary>Further controls, rendered before the standard set.</summary>
    [Parameter] public RenderFragment? LeadingActions { get; set; }

    /// <summary>Further controls, rendered after the standard set.</summary>
    [Parameter] public RenderFragment? TrailingActions { get; set; }

    /// <summary>
    /// A null or whitespace title falls back. Any other title is trimmed: "  North Star " shows
    /// "North Star".
    /// </summary>
    private string DisplayTitle =>
        string.IsNullOrWhiteSpace(Title) ? "Ready to paste" : Title.Trim();

    /// <summary>
    /// Only null falls back; an empty CopyAccessibleName is used as given. Default example: "Copy
    /// North Star".
    /// </summary>
    private string CopyName => CopyAccessibleName ?? "Copy " + DisplayTitle;

    /// <summary>
    /// Strips the leading "Copy " (ordinal, case-sensitive): "Copy Shot 3/03 prompt" gives "Shot
    /// 3/03 prompt". A custom name without that prefix falls back to DisplayTitle.
    /// </summary>
    private string SendSubject => CopyName.StartsWith("Copy ", StringComparison.Ordinal)
        ? CopyName["Copy ".Length..]
        : DisplayTitle;

    /// <summary>
    /// BodyID "shot-3" gives "shot-3-send". Without a BodyID, every block yields
    /// "vp-copyable-send".
    /// </summary>
    private string SendID => (BodyID ?? "vp-copyable") + "-send";

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-copyable-block");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "vp-copyable-head");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "vp-copyable-heading");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "vp-copyable-title");
        __builder.AddContent(8, DisplayTitle);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n            ");
        __builder.AddContent(10, HeadHint);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n        ");

        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "vp-copy-pair");
        __builder.AddContent(14, LeadingActions);
        __builder.AddMarkupContent(15, "\n            ");

        __builder.OpenComponent<CopyButton>(16);
        // Passed as a Func so the copy reads Text as it is at click time, not as it was at render
        // time.
        __builder.AddComponentParameter(17, "Text", (Func<string>)(() => Text));
        __builder.AddComponentParameter(18, "AccessibleName", CopyName);
        __builder.AddComponentParameter(19, "Style", CopyStyle);
        // Forwarded so it fires after the copy button reports a successful write.
        __builder.AddComponentParameter(20, "OnCopied", EventCallback.Factory.Create(this, OnCopied));
        __builder.CloseComponent();

        // SendPiece alone is not enough; a target or a record must be present.
        if (SendTarget != null || SendRecord != null) {
            __builder.OpenComponent<SendToWeissButton>(21);
            __builder.AddComponentParameter(22, "ID", SendID);
            __builder.AddComponentParameter(23, "Text", (Func<string>)(() => Text));
            __builder.AddComponentParameter(24, "Target", SendTarget);
            __builder.AddComponentParameter(25, "Record", SendRecord);
            __builder.AddComponentParameter(26, "Piece", SendPiece);
            __builder.AddComponentParameter(27, "References", SendReferences);
            __builder.AddComponentParameter(28, "Subject", SendSubject);
            __builder.AddComponentParameter(29, "CopyStyle", CopyStyle);
            __builder.CloseComponent();
        }

        __builder.AddContent(30, TrailingActions);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\n    ");

        __builder.OpenElement(32, "pre");
        // A null BodyID or DescribedBy leaves the attribute out of the markup entirely.
        __builder.AddAttribute(33, "id", BodyID);
        __builder.AddAttribute(34, "aria-describedby", DescribedBy);
        // BodyClass "motion-track" gives "vp-copyable-body motion-track"; null or empty adds
        // nothing, not even a trailing space.
        __builder.AddAttribute(35, "class", "vp-copyable-body" +
            (string.IsNullOrEmpty(BodyClass) ? "" : " " + BodyClass));
        // Added as text content, so markup characters in the prompt appear literally.
        __builder.AddContent(36, Text);
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
