/*
 * Code-behind for a Blazor panel that edits one storyboard prop: its name, colour rule, named
 * states and removal. Name edits are written straight onto the prop, checked with
 * PropNames.Refusal and rolled back when refused, with the outcome always reported through
 * OnRefusal. Which state is open lives in _selectedStateID and is mirrored to the page through
 * CurrentStateIDChanged, while OnParametersSet picks up changes the page makes. Prompt editors for
 * the prop and for the open state are built as render fragments, and actions that set
 * _focusAfterRender move focus once the next render finishes.
 */
namespace TELTATRO.VideoProducerContext.Blick.Components.Props;

using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Blick.Hosting;

public partial class PropPanel
{
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = null!;
    [Parameter, EditorRequired] public Prop Prop { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty dictionary so ImageFor can run even when the page passes no media.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    /// <summary>Which state the card is extended to, per prop, so the page can hold it.</summary>
    [Parameter] public Guid? CurrentStateID { get; set; }
    [Parameter] public EventCallback<Guid?> CurrentStateIDChanged { get; set; }

    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnPickReference { get; set; }
    [Parameter] public EventCallback OnClearReference { get; set; }
    /// <summary>
    /// Returns the new state's ID, or null; AddState opens the state only when an ID comes back.
    /// </summary>
    [Parameter] public Func<string, Task<Guid?>>? OnAddState { get; set; }
    [Parameter] public EventCallback<Guid> OnRemoveState { get; set; }
    [Parameter] public EventCallback<Guid> OnPickStateImage { get; set; }
    [Parameter] public EventCallback<Guid> OnClearStateImage { get; set; }
    /// <summary>
    /// Receives a refusal reason, or null to clear a message shown earlier.
    /// </summary>
    [Parameter] public EventCallback<string?> OnRefusal { get; set; }
    [Parameter] public EventCallback<string> OnReveal { get; set; }
    [Parameter] public EventCallback OnGoToBasePrompt { get; set; }

    /// <summary>
    /// Also prefixes the element IDs used as focus targets, such as Prefix + "new-state".
    /// </summary>
    private string Prefix => PropIDs.Prefix(Prop._id);
    static string StatePrefix(PropState state) => PropIDs.StatePrefix(state._id);
    string DisplayName => PropDisplayNames.Of(Prop);

    /// <summary>An image known to this video, or none.</summary>
    MediaItem? ImageFor(Guid? id) => id is { } known && MediaByID.TryGetValue(known, out var image) ? image : null;

    const string DropHint = "Drop an image tile here, pick one, or use a tile's menu: Use as prop image.";

    /// <summary>The state whose panel is open, if one is.</summary>
    PropState? SelectedState
    {
        get
        {
            if (_selectedStateID is not { } id)
            {
                return null;
            }
            // Yields null when the stored ID matches none of the prop's states, for instance after
            // that state was removed.
            return Prop.States.FirstOrDefault(state => state._id == id);
        }
    }

    /// <summary>
    /// Sequence numbers 0 to 9 are fixed per builder call, as the Blazor diff expects.
    /// </summary>
    RenderFragment MainArea => builder =>
    {
        builder.OpenComponent<PropMainPromptArea>(0);
        builder.AddComponentParameter(1, "Storyboard", Storyboard);
        builder.AddComponentParameter(2, "Prop", Prop);
        builder.AddComponentParameter(3, "IDPrefix", Prefix);
        builder.AddComponentParameter(4, "Subject", DisplayName);
        builder.AddComponentParameter(5, "MediaByID", MediaByID);
        builder.AddComponentParameter(6, "OnReveal", OnReveal);
        builder.AddComponentParameter(7, "OnGoToBasePrompt", OnGoToBasePrompt);
        builder.AddComponentParameter(8, "OnChanged", OnChanged);
        builder.AddComponentParameter(9, "OnCommitNow", OnCommitNow);
        builder.CloseComponent();
    };

    RenderFragment StateArea(PropState state) => builder =>
    {
        builder.OpenComponent<PropStatePromptArea>(0);
        builder.AddComponentParameter(1, "Storyboard", Storyboard);
        builder.AddComponentParameter(2, "Prop", Prop);
        builder.AddComponentParameter(3, "State", state);
        builder.AddComponentParameter(4, "IDPrefix", StatePrefix(state));
        builder.AddComponentParameter(5, "Subject", PropDisplayNames.State(Prop, state));
        builder.AddComponentParameter(6, "MediaByID", MediaByID);
        builder.AddComponentParameter(7, "OnReveal", OnReveal);
        // Going back uses GoToMain rather than a page callback, so the selection is cleared and
        // focus moves too.
        builder.AddComponentParameter(8, "OnGoToMain", EventCallback.Factory.Create(this, GoToMain));
        builder.AddComponentParameter(9, "OnGoToBasePrompt", OnGoToBasePrompt);
        builder.CloseComponent();
    };

    /// <summary>
    /// Count(1, "shot") gives "1 shot"; Count(0, "shot") and Count(3, "shot") give "0 shots" and "3
    /// shots".
    /// </summary>
    static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    private string _newState = "";
    private string _nameText = "";
    private string _stateNameText = "";
    private bool _isNameRefused;
    /// <summary>
    /// The state whose name _stateNameText currently holds.
    /// </summary>
    private Guid? _stateNameFor;
    private bool _isStateNameRefused;
    private Guid? _selectedStateID;
    /// <summary>
    /// The last CurrentStateID seen, so the selection follows the page only when that parameter
    /// actually changes and a local SelectState is not undone by an unchanged value.
    /// </summary>
    private Guid? _seenCurrentStateID;
    private string? _focusAfterRender;

    protected override void OnParametersSet()
    {
        // While the name is refused the typed text is kept, rather than replaced with the restored
        // name.
        if (!_isNameRefused)
        {
            _nameText = Prop.Name;
        }
        // Switching which prop the page shows takes its state with it.
        if (CurrentStateID != _seenCurrentStateID)
        {
            _seenCurrentStateID = CurrentStateID;
            _selectedStateID = CurrentStateID;
        }
        // Reloads the text when another state is open or the last edit was accepted; refused text
        // survives only for the same state.
        if (SelectedState is { } state && (_stateNameFor != state._id || !_isStateNameRefused))
        {
            _stateNameFor = state._id;
            _isStateNameRefused = false;
            _stateNameText = state.Name;
        }
    }

    Task SelectState(Guid? stateID)
    {
        _selectedStateID = stateID;
        return CurrentStateIDChanged.InvokeAsync(stateID);
    }

    async Task NameTyped(ChangeEventArgs e)
    {
        _nameText = e.Value?.ToString() ?? "";
        var previous = Prop.Name;
        // The prop is changed first because Refusal judges the prop as it stands; the restore
        // action undoes this.
        Prop.Name = _nameText;
        _isNameRefused = await Refused(() => Prop.Name = previous);
        if (!_isNameRefused)
        {
            await Edited();
        }
    }

    async Task StateNameTyped(PropState state, ChangeEventArgs e)
    {
        _stateNameText = e.Value?.ToString() ?? "";
        var previous = state.Name;
        state.Name = _stateNameText;
        _isStateNameRefused = await Refused(() => state.Name = previous);
        if (!_isStateNameRefused)
        {
            await Edited();
        }
    }

    async Task<bool> Refused(Action restore)
    {
        // The reason is passed on even when null, so an old refusal message is cleared after a
        // valid edit.
        var reason = PropNames.Refusal(Storyboard, Prop);
        if (reason is not null)
        {
            restore();
        }
        await OnRefusal.InvokeAsync(reason);
        return reason is not null;
    }

    Task SetColourRule(PropColourRule rule)
    {
        Prop.ColourRule = rule;
        return Commit();
    }

    async Task AddState()
    {
        var name = _newState.Trim();
        if (name.Length == 0 || OnAddState is null)
        {
            return;
        }
        // A throwaway prop with the new state appended is checked, so the real prop stays
        // unchanged until the page adds the state.
        var candidate = new Prop { Name = Prop.Name, States = [.. Prop.States, new PropState { Name = name }] };
        var reason = PropNames.Refusal(new Storyboard(), candidate);
        if (reason is not null)
        {
            await OnRefusal.InvokeAsync(reason);
            return;
        }
        // The input and any refusal message are cleared before the page adds the state.
        _newState = "";
        await OnRefusal.InvokeAsync(null);
        if (await OnAddState.Invoke(name) is { } added)
        {
            await SelectState(added);
            _focusAfterRender = Prefix + "new-state";
        }
    }

    async Task GoToMain()
    {
        await SelectState(null);
        _focusAfterRender = Prefix + "state-main";
    }

    void AskRemove()
    {
        // The number of cards using the prop is captured for the removal confirmation.
        _shotsHolding = StoryboardProps.CardsUsing(Storyboard, Prop._id);
        _isRemoveOpen = true;
    }

    async Task ConfirmRemove()
    {
        await OnRemove.InvokeAsync();
        // The dialog closes only after the page's removal handler has finished.
        _isRemoveOpen = false;
    }

    void AskRemoveState(PropState state)
    {
        _shotsUsingState = StoryboardProps.CardsUsingState(Storyboard, state._id);
        _stateToRemove = state;
    }

    async Task ConfirmRemoveState(Guid stateID)
    {
        await OnRemoveState.InvokeAsync(stateID);
        // Clears the selection when the open state was removed, so the page is not left holding
        // its ID.
        if (_selectedStateID == stateID)
        {
            await SelectState(null);
        }
        _stateToRemove = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The target is taken and cleared before the script call, so a render during the await
        // does not focus again.
        var id = _focusAfterRender;
        if (id is null)
        {
            return;
        }
        _focusAfterRender = null;
        await Script.Invoke("focusElement", id);
    }

    [Inject] private VideoProducerScript Script { get; set; } = null!;
    bool _isRemoveOpen;
    int _shotsHolding;
    PropState? _stateToRemove;
    int _shotsUsingState;
}
