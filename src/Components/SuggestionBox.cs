/*
 * An editable combobox made of a text input, a toggle button and a listbox of suggestions. Typing
 * reports the raw text through ValueChanged and narrows the list, while the toggle and the arrow
 * keys open the whole list. The active option is tracked by its index into Shown and exposed
 * through aria-activedescendant, so focus never leaves the input. Event handlers set _placeList
 * and _scrollToActive, and OnAfterRenderAsync acts on them through script calls once the DOM
 * reflects the change. Picking, blurring and closing all go through Close, which clears the filter
 * and the active option.
 */
namespace TELTATRO.VideoProducerContext.Blick.Components;

using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

//The option list is built by hand against the WAI-ARIA Authoring Practices editable-combobox pattern; the
//focusable element is the input itself.

public class SuggestionBox : ComponentBase
{
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter]
    public EventCallback OnBlur { get; set; }

    [Parameter, EditorRequired]
    public string ID { get; set; } = "";

    //The button's own accessible name, without the verb.
    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    [Parameter, EditorRequired]
    public IReadOnlyList<string> Suggestions { get; set; } = [];

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public string? DescribedBy { get; set; }

    [Inject]
    VideoProducerScript Script { get; set; } = default!;

    /// <summary>
    /// All element IDs derive from ID, so "genre" gives "genre-box", "genre-list" and
    /// "genre-option-2".
    /// </summary>
    string BoxID => ID + "-box";
    string ListID => ID + "-list";
    string OptionID(int index) => $"{ID}-option-{index}";

    ElementReference _input;
    /// <summary>
    /// Indexes Shown, not Suggestions, and uses -1 for no active option.
    /// </summary>
    int _activeIndex = -1;
    bool _isOpen;
    //The text the list is narrowed against, or null to show everything. Opening on a value that auto-fills
    //the editor must not arrive with that value already filtered, so it starts as null.
    string? _filter;
    /// <summary>
    /// Set when the list opens and cleared after the placement script has run.
    /// </summary>
    bool _placeList;
    bool _scrollToActive;

    /// <summary>
    /// An open list with no matching suggestions counts as closed, so it is hidden and
    /// aria-expanded reads "false".
    /// </summary>
    bool IsOpen => _isOpen && Shown.Count > 0;
    string Expanded => IsOpen ? "true" : "false";
    /// <summary>
    /// The bounds check covers an index left over from a longer list after Shown has shrunk.
    /// </summary>
    string? ActiveDescendant => IsOpen && _activeIndex >= 0 && _activeIndex < Shown.Count
        ? OptionID(_activeIndex)
        : null;

    /// <summary>
    /// Matching trims the filter and ignores case, so a filter of " noir " keeps "Neo-Noir". A
    /// blank or whitespace-only filter shows every suggestion.
    /// </summary>
    IReadOnlyList<string> Shown => string.IsNullOrWhiteSpace(_filter)
        ? Suggestions
        : [.. Suggestions.Where(suggestion => suggestion.Contains(_filter.Trim(), StringComparison.OrdinalIgnoreCase))];

    //The value need not match the list's case, because the list is the project's vocabulary and the value
    //reads as the user left it.
    bool IsCurrent(string suggestion) => string.Equals(suggestion, Value?.Trim(), StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-suggestion-box");
        builder.AddAttribute(2, "id", BoxID);

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", ID);
        builder.AddAttribute(5, "class", "vp-input vp-suggestion-input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "autocomplete", "off");
        builder.AddAttribute(8, "role", "combobox");
        builder.AddAttribute(9, "aria-autocomplete", "list");
        builder.AddAttribute(10, "aria-expanded", Expanded);
        builder.AddAttribute(11, "aria-controls", ListID);
        builder.AddAttribute(12, "aria-activedescendant", ActiveDescendant);
        builder.AddAttribute(13, "aria-describedby", DescribedBy);
        builder.AddAttribute(14, "placeholder", Placeholder);
        builder.AddAttribute(15, "value", Value);
        builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Typed));
        builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        builder.AddAttribute(18, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blurred));
        // The captured reference is what the first-render script call receives.
        builder.AddElementReferenceCapture(19, reference => _input = reference);
        builder.CloseElement();

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "vp-suggestion-toggle");
        builder.AddAttribute(24, "tabindex", "-1");
        builder.AddAttribute(25, "aria-label", $"Show {Label.ToLowerInvariant()} suggestions");
        builder.AddAttribute(26, "aria-controls", ListID);
        builder.AddAttribute(27, "aria-expanded", Expanded);
        // Stopping the default mousedown keeps focus in the input, so Blurred does not close the
        // list before Toggle runs.
        builder.AddEventPreventDefaultAttribute(28, "onmousedown", true);
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(30, "<svg aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.75\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4 6l4 4 4-4\"></path></svg>");
        builder.CloseElement();

        builder.OpenElement(32, "ul");
        builder.AddAttribute(33, "id", ListID);
        builder.AddAttribute(34, "class", "vp-suggestion-list");
        builder.AddAttribute(35, "role", "listbox");
        builder.AddAttribute(36, "tabindex", "-1");
        builder.AddAttribute(37, "aria-label", Label + " suggestions");
        // Options are still rendered while the list is hidden.
        builder.AddAttribute(38, "hidden", !IsOpen);
        for (var index = 0; index < Shown.Count; index++)
        {
            var suggestion = Shown[index];
            var isCurrent = IsCurrent(suggestion);
            builder.OpenElement(39, "li");
            // Option IDs follow the position in Shown, so the same suggestion gets a different ID
            // as the filter narrows the list.
            builder.AddAttribute(40, "id", OptionID(index));
            builder.AddAttribute(41, "class", "vp-suggestion-option" + (index == _activeIndex ? " is-active" : ""));
            builder.AddAttribute(42, "role", "option");
            builder.AddAttribute(43, "aria-selected", isCurrent ? "true" : "false");
            // Stopping the default mousedown keeps the input from blurring, which would otherwise
            // close the list before Pick runs.
            builder.AddEventPreventDefaultAttribute(44, "onmousedown", true);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(suggestion)));

            builder.OpenElement(46, "svg");
            builder.AddAttribute(47, "class", "vp-suggestion-check");
            builder.AddAttribute(48, "aria-hidden", "true");
            builder.AddAttribute(49, "focusable", "false");
            builder.AddAttribute(50, "width", "1em");
            builder.AddAttribute(51, "height", "1em");
            builder.AddAttribute(52, "viewBox", "0 0 16 16");
            builder.AddAttribute(53, "fill", "none");
            builder.AddAttribute(54, "stroke", "currentColor");
            builder.AddAttribute(55, "stroke-width", "2");
            builder.AddAttribute(56, "stroke-linecap", "round");
            builder.AddAttribute(57, "stroke-linejoin", "round");
            // The check mark is hidden rather than removed, so every option keeps the same indent.
            builder.AddAttribute(58, "visibility", isCurrent ? "visible" : "hidden");
            builder.AddMarkupContent(59, "<path d=\"M3.5 8.5l3 3 6-7\"></path>");
            builder.CloseElement();

            builder.OpenElement(61, "span");
            builder.AddContent(62, suggestion);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs only after the first render, because the input reference is not captured
        // before then.
        if (firstRender)
        {
            //Registered once against the input regardless of whether the list is open.
            await Script.Invoke("preventDefaultKeys", _input, new[] { "ArrowDown", "ArrowUp" });
        }

        // The flag stays set while the list has no matches, so placement still runs once matches
        // appear.
        if (_placeList && IsOpen)
        {
            _placeList = false;
            await Script.Invoke("placeSuggestionList", BoxID, ListID);
        }

        if (_scrollToActive)
        {
            // The flag stays set until an option is actually active, so it can take effect on a
            // later render.
            if (ActiveDescendant is { } activeID)
            {
                _scrollToActive = false;
                await Script.Invoke("scrollIntoViewByID", activeID);
            }
        }
    }

    void OpenWholeList(bool activateAnOption)
    {
        _filter = null;
        _isOpen = true;
        _placeList = true;

        //With no current value, plain Down activates the first option, while Alt+Down and the toggle open
        //with nothing active.
        var current = Suggestions.ToList().FindIndex(IsCurrent);
        _activeIndex = current >= 0 ? current : activateAnOption ? 0 : -1;
        _scrollToActive = _activeIndex >= 0;
    }

    void Close()
    {
        _isOpen = false;
        _filter = null;
        _activeIndex = -1;
    }

    void MoveActive(int step)
    {
        var count = Shown.Count;
        if (count == 0)
        {
            return;
        }

        // The active option wraps in both directions. With 3 options, index 2 plus 1 gives
        // (2+1+3)%3 = 0, and index 0 minus 1 gives 2. From -1, Down goes to 0 and Up goes to the
        // last option.
        _activeIndex = _activeIndex < 0
            ? step > 0 ? 0 : count - 1
            : (_activeIndex + step + count) % count;
        _scrollToActive = true;
    }

    Task Typed(ChangeEventArgs e)
    {
        var text = e.Value?.ToString() ?? "";
        //Re-arming on an already-open list would jump it over the user's scroll on every keystroke.
        if (!_isOpen)
        {
            _placeList = true;
        }
        _isOpen = true;
        // The filter takes the raw text. The active option is cleared so that Enter cannot pick an
        // option from the previous narrowing.
        _filter = text;
        _activeIndex = -1;
        return ValueChanged.InvokeAsync(text);
    }

    async Task KeyDown(KeyboardEventArgs e)
    {
        // The first matching case wins. Alt+Down on an open list and Up on a closed list do
        // nothing.
        switch (e.Key)
        {
            case "ArrowDown" when !IsOpen:
                OpenWholeList(activateAnOption: !e.AltKey);
                break;
            case "ArrowDown" when !e.AltKey:
                MoveActive(1);
                break;
            case "ArrowUp" when IsOpen && e.AltKey:
                Close();
                break;
            case "ArrowUp" when IsOpen:
                MoveActive(-1);
                break;
            case "Enter" when IsOpen && ActiveDescendant is not null:
                await Pick(Shown[_activeIndex]);
                break;
            // This uses _isOpen rather than IsOpen, so a list left open with no matches is still
            // closed and its filter reset.
            case "Enter" or "Escape" or "Tab" when _isOpen:
                Close();
                break;
        }
    }

    async Task Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            OpenWholeList(activateAnOption: false);
        }

        //`preventDefault` on the button's mousedown stops it taking focus, so focus is handed back to the input.
        await Script.Invoke("focusElement", ID);
    }

    Task Pick(string suggestion)
    {
        // Closing first means the list is shut and unfiltered when the parent re-renders with the
        // picked value.
        Close();
        return ValueChanged.InvokeAsync(suggestion);
    }

    Task Blurred()
    {
        // The list closes before the parent's OnBlur runs.
        Close();
        return OnBlur.InvokeAsync();
    }
}
