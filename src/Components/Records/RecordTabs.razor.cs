using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// The tab head for one record kind: an add form, a strip of pills for the
/// records, and under them the selected record's panel. While there are no
/// records, <see cref="Empty"/> is drawn in place of the panel.
///
/// The row, selection and add text are state in this component (one set per
/// tab panel, so two tabs never share them).
///
/// Switching pills scrolls the strip so the selected pill is on screen.
/// </summary>
public class RecordTabs : ComponentBase
{
    /// <summary>
    /// Used only to scroll the selected pill into view after a render.
    /// </summary>
    [Inject]
    private VideoProducerScript Script { get; set; } = null!;

    /// <summary>
    /// Proper capitalised singular, e.g. "Location/Scene", "Story step", "Look".
    /// </summary>
    [Parameter][EditorRequired]
    public string RecordNoun { get; set; } = "";

    /// <summary>
    /// The tab strip's accessible label.
    /// </summary>
    [Parameter][EditorRequired]
    public string Label { get; set; } = "";

    /// <summary>
    /// Prefix for the strip's tab and tabpanel IDs (e.g. "lookeditor").
    /// </summary>
    [Parameter][EditorRequired]
    public string PanelIDPrefix { get; set; } = "";

    /// <summary>
    /// The add input's ID, <c>{noun}-new-name</c> (the add button's is
    /// <c>{noun}-add</c>). Static, so tests can reach it without a render.
    /// </summary>
    public static string AddInputIDFor(string recordNoun) => recordNoun + "-new-name";
    /// <summary>
    /// For RecordNoun "Look" this is "Look-new-name". The noun goes in unchanged, spaces and
    /// slashes included.
    /// </summary>
    private string AddInputID => AddInputIDFor(RecordNoun);
    /// <summary>
    /// For RecordNoun "Look" this is "Look-add".
    /// </summary>
    private string AddButtonID => RecordNoun + "-add";

    /// <summary>
    /// One pill's id, <c>{prefix}-tab-{key}</c> (static, so tests reach it
    /// without a render). The panel's <c>aria-labelledby</c> points at it.
    /// </summary>
    public static string TabID(string panelIDPrefix, string key) => panelIDPrefix + "-tab-" + key;

    /// <summary>The tabs, in the order they are drawn.</summary>
    [Parameter][EditorRequired]
    public IReadOnlyList<TabItem> Tabs { get; set; } = [];

    /// <summary>
    /// The selected tab's row key. The panel's id is
    /// <c>{prefix}-panel-{key}</c>.
    /// </summary>
    [Parameter]
    public string SelectedKey { get; set; } = "";

    /// <summary>
    /// Fires with the row key of the pill that was chosen.
    /// </summary>
    [Parameter]
    public EventCallback<string> SelectedKeyChanged { get; set; }

    /// <summary>
    /// Fires with the trimmed name when Add is pressed and the name is not
    /// refused. The caller creates the record - this component does not know
    /// what a tab is made of.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnAdd { get; set; }

    /// <summary>
    /// Optional text for the Add button; null shows "Add {RecordNoun}".
    /// </summary>
    [Parameter]
    public string? AddLabel { get; set; }

    /// <summary>
    /// Placeholder text for the new name's input.
    /// </summary>
    [Parameter]
    public string AddPlaceholder { get; set; } = "";

    /// <summary>
    /// Decides whether a new name is refused. Returns the shown reason for a
    /// refusal, null when the name is fine; <see cref="OnRefused"/> gets that
    /// reason and <see cref="OnAdd"/> is not called. Null means every name is
    /// fine.
    /// </summary>
    [Parameter]
    public Func<string, string?>? AddRefusal { get; set; }

    /// <summary>
    /// Fires with the shown reason when a name was refused by
    /// <see cref="AddRefusal"/>, so the caller can say why nothing was created.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnRefused { get; set; }

    /// <summary>
    /// The selected tab's panel, drawn whenever there is at least one tab.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Drawn in place of the panel while there are no tabs.
    /// </summary>
    [Parameter]
    public RenderFragment? Empty { get; set; }

    /// <summary>
    /// The head - the add form, then the pill strip when there are tabs - and
    /// under it either the selected tab's panel or <see cref="Empty"/>.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vp-record-tabs");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "vp-sheet-list-head vp-record-tabs-head");
        __builder.OpenElement(4, "form");
        __builder.AddAttribute(5, "class", "vp-sheet-add");
        // Pressing Enter in the input and clicking the submit button both go through Add.
        __builder.AddAttribute<global::System.EventArgs>(6, "onsubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.EventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(Add)));
        __builder.OpenElement(7, "label");
        __builder.AddAttribute(8, "for", AddInputID);
        __builder.AddAttribute(9, "class", "vp-visually-hidden");
        __builder.AddContent(10, "New ");
        __builder.AddContent(11, RecordNoun);
        __builder.AddContent(12, "'s name");
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n            ");
        __builder.OpenElement(14, "input");
        __builder.AddAttribute(15, "id", AddInputID);
        __builder.AddAttribute(16, "class", "vp-input");
        __builder.AddAttribute(17, "type", "text");
        __builder.AddAttribute(18, "placeholder", AddPlaceholder);
        __builder.AddAttribute(19, "autocomplete", "off");
        // The value is bound to _newName and updated on every keystroke, so Add reads what is
        // typed at the moment of submit. Setting _newName to "" empties the box on the next
        // render.
        __builder.AddAttribute(20, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newName));
        __builder.AddAttribute<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(21, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, new global::System.Action<string>((__value) => _newName = __value), _newName));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n            ");
        __builder.OpenElement(23, "button");
        __builder.AddAttribute(24, "type", "submit");
        __builder.AddAttribute(25, "id", AddButtonID);
        __builder.AddAttribute(26, "class", "vp-btn vp-btn-primary vp-btn-tiny");
        // With AddLabel null and RecordNoun "Look", the button reads "Add Look".
        __builder.AddContent(27, AddLabel ?? "Add " + RecordNoun);
        __builder.CloseElement();
        __builder.CloseElement();
        // The strip is left out with no tabs, because there is no pill to select or to label a
        // panel.
        if (Tabs.Count > 0)
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "vp-record-tabs-strip");
            __builder.OpenComponent<global::TELTATRO.VideoProducerContext.Blick.Components.TabStrip>(30);
            __builder.AddComponentParameter(31, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Label));
            __builder.AddComponentParameter(32, "Tabs", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<TELTATRO.VideoProducerContext.Blick.Components.TabItem>>(Tabs));
            __builder.AddComponentParameter(33, "SelectedKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(SelectedKey));
            __builder.AddComponentParameter(34, "SelectedKeyChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SelectedKeyChanged)));
            __builder.AddComponentParameter(35, "PanelIDPrefix", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(PanelIDPrefix));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // With no tabs and Empty null, nothing is drawn under the head.
        if (Tabs.Count == 0)
        {
            __builder.AddContent(36, Empty);
        }
        else
        {
        __builder.OpenElement(37, "div");
        // For prefix "lookeditor" and key "k1", the id is "lookeditor-panel-k1" and it is labelled
        // by "lookeditor-tab-k1". Both ids must come from the same prefix and key as TabID.
        __builder.AddAttribute(38, "id", PanelIDPrefix + "-panel-" + SelectedKey);
        __builder.AddAttribute(39, "class", "vp-record-panel");
        __builder.AddAttribute(40, "role", "tabpanel");
        __builder.AddAttribute(41, "aria-labelledby", TabID(PanelIDPrefix, SelectedKey));
        // The same ChildContent is drawn whatever key is selected, so the caller must pass the
        // selected record's panel.
        __builder.AddContent(42, ChildContent);
        __builder.CloseElement();
        }
        __builder.CloseElement();
    }
    /// <summary>Adds the trimmed name, unless it is empty (then nothing
    /// happens) or <see cref="AddRefusal"/> refuses it (then its reason goes
    /// to <see cref="OnRefused"/>).</summary>
    private async Task Add()
    {
        // A name of only spaces trims to empty and is treated as no name.
        var name = _newName.Trim();
        if (name.Length == 0)
        {
            // Nothing fires and the typed text stays in the box.
            return;
        }
        // The refusal check gets the trimmed name, the same one OnAdd would get.
        var refusal = AddRefusal?.Invoke(name);
        if (refusal != null)
        {
            // _newName is kept, so the refused name stays in the box to be edited.
            await OnRefused.InvokeAsync(refusal);
            return;
        }
        // Cleared before OnAdd runs. If OnAdd throws, the typed name is already gone.
        _newName = "";
        await OnAdd.InvokeAsync(name);
    }
    private string _newName = "";
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Scroll only when the selected key has changed since the last scroll,
        // so other renders (a rename, a re-render) leave the strip where it is.
        if (Tabs.Count == 0 || SelectedKey == _scrolledKey)
        {
            return;
        }
        // Recorded before the await, so a render that happens during the call does not scroll a
        // second time. If the call fails, the key still counts as scrolled.
        _scrolledKey = SelectedKey;
        // The id passed is the pill's id, not the panel's.
        await Script.Invoke("scrollIntoViewByID", TabID(PanelIDPrefix, SelectedKey));
    }
    /// <summary>
    /// Starts as null, so the first render that has tabs always scrolls, even when SelectedKey is
    /// "".
    /// </summary>
    private string? _scrolledKey;
}
