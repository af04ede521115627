using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/**
 * <summary>
 *  The storyboard's narration as prose (the Script panel), in two views that a tab strip switches between. The Breakdown view groups the shots under one heading per scene (ScriptText.SceneHeading). Each shot is a row with its narration in a text area. Below the rows, a running-time foot (RunningTime.Foot) shows the storyboard's total, with its hint when it has one. The Combined view shows the narration run together (CombinedScriptText) in a read-only text area. Each view has a Copy button for what it shows, and an empty state when there is nothing to show.
 * </summary>
 * <param name="Storyboard">The storyboard whose script to show.</param>
 * <param name="TargetSeconds">The planned total running time, in seconds, or null when none is set.</param>
 * <param name="OnUpdate">Raised with a shot's card carrying the narration edited in its row.</param>
 */
public class ScriptEditor : ComponentBase
{
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = default!;
    [Parameter] public double? TargetSeconds { get; set; }
    [Parameter] public EventCallback<Keyframe> OnUpdate { get; set; }

    public const string BreakdownView = "breakdown";
    public const string CombinedView = "combined";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-script");
        builder.AddMarkupContent(2, "<div class=\"vp-sheet-list-head\"><h2 id=\"vp-script-title\" class=\"vp-sheet-list-title\">Script</h2></div>");

        builder.OpenComponent<TabStrip>(3);
        builder.AddComponentParameter(4, "Label", "Script view");
        builder.AddComponentParameter(5, "Tabs", ViewTabs);
        builder.AddComponentParameter(6, "SelectedKey", _view);
        builder.AddComponentParameter(7, "SelectedKeyChanged", EventCallback.Factory.Create<string>(this, SelectView));
        builder.AddComponentParameter(8, "PanelIDPrefix", "vp-script-view");
        builder.CloseComponent();

        // _view only ever holds BreakdownView or CombinedView, so any other value falls to the
        // Combined panel.
        if (_view == BreakdownView)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "id", "vp-script-view-panel-breakdown");
            builder.AddAttribute(11, "class", "vp-script-view");
            builder.AddAttribute(12, "role", "tabpanel");
            builder.AddAttribute(13, "aria-labelledby", "vp-script-view-tab-breakdown");

            if (Storyboard.Keyframes.Count == 0)
            {
                builder.OpenComponent<EmptyState>(14);
                builder.AddComponentParameter(15, "HeadingLevel", 3);
                builder.AddComponentParameter(16, "Title", "No shots yet");
                builder.AddAttribute(17, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(18, "Add cards on the Storyboard tab; each card's narration is written here, in order.")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "vp-sheet-list-head vp-script-view-head");
                builder.OpenComponent<CopyButton>(21);
                // CopyText reads each row's narration as typed, so the copy includes text not yet
                // sent to the cards.
                builder.AddComponentParameter(22, "Text", (Func<string>)CopyText);
                builder.AddComponentParameter(23, "Label", "Copy script");
                builder.AddComponentParameter(24, "AccessibleName", "Copy script");
                builder.CloseComponent();
                builder.CloseElement();

                // Shots carry any narration kept when Combined was chosen that their cards do not
                // hold yet, so the rows rebuilt on the way back show it.
                foreach (var group in SceneGroups.Of(OnScreen(_typedNarration).Keyframes))
                {
                    var headingID = $"vp-script-scene-{group.SceneNumber}";

                    builder.OpenElement(25, "section");
                    builder.AddAttribute(26, "class", "vp-script-scene");
                    builder.AddAttribute(27, "aria-labelledby", headingID);
                    // Keyed by scene number, so a section stays matched to its scene when groups
                    // are added or removed.
                    builder.SetKey(group.SceneNumber);

                    builder.OpenElement(28, "h3");
                    builder.AddAttribute(29, "id", headingID);
                    builder.AddAttribute(30, "class", "vp-script-scene-title");
                    builder.AddContent(31, ScriptText.SceneHeading(Storyboard, group.SceneNumber));
                    builder.CloseElement();

                    builder.OpenElement(33, "ol");
                    builder.AddAttribute(34, "class", "vp-script-rows");

                    foreach (var keyframe in group.Keyframes)
                    {
                        builder.OpenComponent<ScriptRow>(35);
                        builder.AddComponentParameter(36, "Storyboard", Storyboard);
                        builder.AddComponentParameter(37, "Keyframe", keyframe);
                        builder.AddComponentParameter(38, "OnChanged", EventCallback.Factory.Create<Keyframe>(this, RowChanged));
                        // Keyed by shot id, so each row keeps its typed text and pending typing
                        // with its shot when shots reorder within a scene's list.
                        builder.SetKey(keyframe._id);
                        // Captured again on every render, which refills _rows after SelectView
                        // clears it.
                        builder.AddComponentReferenceCapture(39, row => _rows[keyframe._id] = (ScriptRow)row);
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                // When RunningTime.Foot returns null, no running-time paragraph is rendered.
                var foot = RunningTime.Foot(RunningTime.Total(Storyboard), TargetSeconds);

                if (foot is not null)
                {
                    builder.OpenElement(40, "p");
                    builder.AddAttribute(41, "id", "vp-script-running-time");
                    builder.AddAttribute(42, "class", "vp-script-foot");

                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "vp-running-time-text");
                    builder.AddContent(45, foot.Text);
                    builder.CloseElement();

                    var hint = foot.Hint;

                    if (hint is not null)
                    {
                        builder.OpenElement(46, "span");
                        builder.AddAttribute(47, "class", "vp-hint vp-running-time-hint");
                        builder.AddContent(48, hint);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "id", "vp-script-view-panel-combined");
            builder.AddAttribute(51, "class", "vp-script-view");
            builder.AddAttribute(52, "role", "tabpanel");
            builder.AddAttribute(53, "aria-labelledby", "vp-script-view-tab-combined");

            // _combinedText is refreshed only in SelectView and in OnParametersSet while Combined
            // shows, so this state follows the last refresh.
            if (string.IsNullOrEmpty(_combinedText))
            {
                builder.OpenComponent<EmptyState>(54);
                builder.AddComponentParameter(55, "HeadingLevel", 3);
                builder.AddComponentParameter(56, "Title", "No narration yet");
                builder.AddAttribute(57, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(58, "Write each card's narration on the Breakdown view; it joins here under its start times.")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "vp-sheet-list-head vp-script-view-head");
                builder.OpenComponent<CopyButton>(61);
                // The lambda reads the field when it is called, not the value at render time.
                builder.AddComponentParameter(62, "Text", (Func<string>)(() => _combinedText));
                builder.AddComponentParameter(63, "Label", "Copy combined script");
                builder.AddComponentParameter(64, "AccessibleName", "Copy combined script");
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(66, "<label for=\"vp-script-combined\" class=\"vp-visually-hidden\">Combined script</label>");

                builder.OpenElement(67, "textarea");
                builder.AddAttribute(68, "id", "vp-script-combined");
                // A value-less attribute renders as the boolean readonly attribute.
                builder.AddAttribute(69, "readonly");
                builder.AddAttribute(70, "class", "vp-input vp-textarea vp-script-combined");
                // Set as the value, not as child content, so a re-render replaces the text the
                // area shows.
                builder.AddAttribute(71, "value", _combinedText);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Entries whose card now holds the typed text are no longer needed. Removing them first
        // keeps only the typing the cards still lack.
        DropSavedTyping();

        if (_view == CombinedView)
        {
            // Breakdown rebuilds from parameters on each render, but the combined text is cached
            // in a field and must be recomputed here.
            RefreshCombined();
        }
    }

    /**
     * <summary>
     *  Switch views. Choosing Combined keeps the narration typed into the Breakdown rows that the cards do not hold yet, runs the narration together, and flushes each row's edits that have not been blurred out.
     * </summary>
     */
    private async Task SelectView(string view)
    {
        if (view == CombinedView)
        {
            // Taken before the flushes below. It keeps only shots still in the storyboard whose
            // row text differs from their card, so Combined shows that text even while the saves
            // are pending.
            _typedNarration = _rows
                .Where(row => Storyboard.Keyframes.Any(keyframe => keyframe._id == row.Key && keyframe.Narration != row.Value.Narration))
                .ToDictionary(row => row.Key, row => row.Value.Narration);
            // The view switches and the text is combined before any await, so the next render
            // already shows Combined with the typed narration.
            _view = CombinedView;
            RefreshCombined();

            // The rows leave the tree once Combined renders, so their references are dropped here.
            // The copy keeps them for the flushes.
            var rows = _rows.Values.ToList();
            _rows.Clear();

            foreach (var row in rows)
            {
                // Flushed one at a time, each awaited before the next.
                await row.FlushEdits();
            }
        }
        else
        {
            _view = BreakdownView;
        }
    }

    private Task RowChanged(Keyframe keyframe)
    {
        // Only an entry already kept is updated, so DropSavedTyping can remove it once the card
        // holds what was sent. Shots without an entry are not added.
        if (_typedNarration.ContainsKey(keyframe._id))
        {
            _typedNarration[keyframe._id] = keyframe.Narration;
        }

        return OnUpdate.InvokeAsync(keyframe);
    }

    private void DropSavedTyping()
    {
        foreach (var keyframe in Storyboard.Keyframes.Where(keyframe => _typedNarration.TryGetValue(keyframe._id, out var typed) && typed == keyframe.Narration))
        {
            _typedNarration.Remove(keyframe._id);
        }
    }

    private void RefreshCombined()
    {
        _combinedText = CombinedScriptText.Of(OnScreen(_typedNarration));
    }

    private string CopyText()
    {
        // Shots with a rendered row use its live narration; the others use their card's.
        return ScriptText.Of(OnScreen(_rows.ToDictionary(row => row.Key, row => row.Value.Narration)));
    }

    /// <summary>
    /// Only Scenes and Keyframes are carried into the view storyboard.
    /// </summary>
    private Storyboard OnScreen(IReadOnlyDictionary<Guid, string> typedNarration) =>
        new Storyboard
        {
            Scenes = Storyboard.Scenes,
            Keyframes = Storyboard.Keyframes
                .Select(keyframe =>
                {
                    // A shot with no typed text, or typed text equal to its card's, uses the card
                    // itself. Only a differing shot gets a copy carrying the typed narration.
                    if (typedNarration.TryGetValue(keyframe._id, out var narration) is false || narration == keyframe.Narration)
                    {
                        return keyframe;
                    }

                    var copy = keyframe.Copy();
                    copy.Narration = narration;

                    return copy;
                })
                .ToList()
        };

    /**
     * <summary>
     *  Copy the narration that is still typed into each Breakdown text area onto its card, as a blur would have done.
     * </summary>
     */
    public async Task FlushEdits()
    {
        // Iterates a copy because awaiting a flush can let a render replace entries in _rows.
        foreach (var row in _rows.Values.ToList())
        {
            await row.FlushEdits();
        }
    }

    /** <summary> The two Script views' tabs, in order: the script as broken down by keyframe, and its narration run together. </summary> */
    private static readonly IReadOnlyList<TabItem> ViewTabs =
    [
        new(BreakdownView, "Breakdown"),
        new(CombinedView, "Combined")
    ];

    private string _view = BreakdownView;
    private string _combinedText = "";

    /** <summary> Each rendered shot's row, by shot id, for flushing the narration its text areas still hold onto the cards. </summary> */
    private readonly Dictionary<Guid, ScriptRow> _rows = new();

    /** <summary> The narration typed into the Breakdown rows that the cards did not hold yet when Combined was chosen, by shot id. An entry is dropped (DropSavedTyping) once its card holds it. </summary> */
    private Dictionary<Guid, string> _typedNarration = new();
}
