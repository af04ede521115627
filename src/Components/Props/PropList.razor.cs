using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Props;

/// <summary>
/// A Storyboard's props, each a named object with its states, listed as tabs,
/// with the panel for the one that stands open. Naming a prop starts it and
/// opens its panel.
/// </summary>
public partial class PropList
{
  /// <summary>
  /// Must match the PanelIDPrefix given to RecordTabs in the markup, or the focused tab id names no
  /// element.
  /// </summary>
  private const string PanelIDPrefix = "vp-prop";

  /// <summary>The element awaiting focus after the next render.</summary>
  private string _focusAfterRender;

  [Inject]
  private VideoProducerScript Script { get; set; }

  [Parameter] [EditorRequired] public Storyboard Storyboard { get; set; }

  /// <summary>The prop whose panel stands open.</summary>
  [Parameter] public Guid? CurrentID { get; set; }
  [Parameter] public EventCallback<Guid?> CurrentIDChanged { get; set; }

  /// <summary>The prop's state whose panel stands open, zero or one.</summary>
  [Parameter] public Guid? CurrentStateID { get; set; }
  [Parameter] public EventCallback<Guid?> CurrentStateIDChanged { get; set; }
  [Parameter] public EventCallback OnChanged { get; set; }
  [Parameter] public EventCallback OnCommitNow { get; set; }

  /// <summary>Hands back a change to the Storyboard's prop list itself: an entry
  /// added, removed, or altered.</summary>
  [Parameter] public EventCallback<Action<Storyboard>> OnListChange { get; set; }
  [Parameter] public EventCallback<ImageTarget> OnPickImage { get; set; }
  [Parameter] public EventCallback<string> OnRefusal { get; set; }
  [Parameter] public EventCallback<string> OnReveal { get; set; }

  /// <summary>Takes the editor to the base prompt.</summary>
  [Parameter] public EventCallback OnGoToBasePrompt { get; set; }

  [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

  private IReadOnlyList<TabItem> Tabs => Storyboard.Props
    .Select(prop => new TabItem(KeyOf(prop._id), PropDisplayNames.Of(prop), null))
    .ToList();

  /// <summary>The prop whose panel is open, found by its id; <c>null</c> when the
  /// editor is closed or the id names none.</summary>
  private Prop OpenProp
  {
    get
    {
      Guid? id = CurrentCardTracker.Resolve(CurrentID, Storyboard.Props.Select(prop => prop._id));
      return id is null ? null : Storyboard.Props.FirstOrDefault(prop => prop._id == id);
    }
  }

  private static string KeyOf(Guid id) => id.ToString("N");

  /// <summary>Why a new prop of this name would be refused, or null when it
  /// would not.</summary>
  private string AddRefusal(string name) => PropNames.Refusal(Storyboard, new Prop { Name = name });

  /// <summary>
  /// Opens the panel of the tab picked, closing any open state.
  /// </summary>
  private async Task Select(string key)
  {
    // Keys are made by KeyOf in the "N" form; any other key is ignored.
    if (!Guid.TryParseExact(key, "N", out Guid id))
    {
      return;
    }

    // The open state is closed first so a state id of the previous prop never stays open with the
    // new one.
    await CurrentStateIDChanged.InvokeAsync(null);
    await CurrentIDChanged.InvokeAsync(id);
  }

  /// <summary>Starts a prop from its name alone and opens its panel, focus going
  /// to its look once it has rendered.</summary>
  private async Task Add(string name)
  {
    Prop prop = new() { _id = Guid.NewGuid(), Name = name };

    // Clears any earlier refusal before the prop is added.
    await OnRefusal.InvokeAsync(null);
    await OnListChange.InvokeAsync(storyboard => storyboard.Props = storyboard.Props.Append(prop).ToList());
    await CurrentStateIDChanged.InvokeAsync(null);
    await CurrentIDChanged.InvokeAsync(prop._id);
    // Focus waits until after the render that shows the new prop's panel.
    _focusAfterRender = $"{PropIDs.Prefix(prop._id)}look";
  }

  /// <summary>Removes a prop and moves the editor to its neighbour, focus going
  /// to the neighbour's tab, or to the add box when no prop remains.</summary>
  private async Task Remove(Guid propID)
  {
    // The neighbour is read before the list change, while the removed prop still has its index.
    List<Prop> props = Storyboard.Props;
    int index = props.FindIndex(prop => prop._id == propID);
    // Neighbour is the prop before the removed one, or the one after it when the first is removed,
    // or none. Removing the third of five opens the second; removing the first opens the one that
    // was second.
    Prop neighbour = index > 0 ? props[index - 1] : props.Count > 1 ? props[1] : null;

    await OnListChange.InvokeAsync(storyboard => StoryboardProps.Remove(storyboard, propID));
    await CurrentIDChanged.InvokeAsync(neighbour?._id);
    _focusAfterRender = neighbour is null
      ? RecordTabs.AddInputIDFor("prop")
      : RecordTabs.TabID(PanelIDPrefix, KeyOf(neighbour._id));

    // Asks for a render so OnAfterRenderAsync applies the focus target set just above.
    StateHasChanged();
  }

  /// <summary>Adds a named state to one prop and hands back the new state's id,
  /// or null when none was added.</summary>
  private async Task<Guid?> AddState(Guid propID, string name)
  {
    PropState added = null;
    await OnListChange.InvokeAsync(storyboard =>
    {
      Prop prop = storyboard.Props.FirstOrDefault(candidate => candidate._id == propID);
      if (prop is not null)
      {
        added = StoryboardProps.AddState(prop, name);
      }
    });
    // Null unless the action ran, found the prop and got a state back.
    return added?._id;
  }

  /// <summary>Removes one state from a prop.</summary>
  private Task RemoveState(Guid propID, Guid stateID) =>
    OnListChange.InvokeAsync(storyboard => StoryboardProps.RemoveState(storyboard, propID, stateID));

  /// <summary>Clears a state's image.</summary>
  private static void ClearStateImage(Storyboard storyboard, Guid stateID)
  {
    PropState state = TakeTargets.FindState(storyboard, stateID);
    if (state is not null)
    {
      state.MediaItemID = null;
    }
  }

  /// <summary>Clears a prop's reference image.</summary>
  private static void ClearReference(Storyboard storyboard, Guid propID)
  {
    Prop prop = storyboard.Props.FirstOrDefault(candidate => candidate._id == propID);
    if (prop is not null)
    {
      prop.ReferenceMediaItemID = null;
    }
  }

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    if (_focusAfterRender is not { } target)
    {
      return;
    }

    // Cleared before the script call so the focus moves once and a render during the call does not
    // repeat it.
    _focusAfterRender = null;
    await Script.Invoke("focusElement", target);
  }
}
