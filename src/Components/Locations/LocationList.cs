/*
 * Backs a Blazor component that shows a storyboard's locations as tabs and edits them. It never
 * changes Storyboard itself: every edit is a delegate handed to the parent through OnListChange.
 * The open location and view are two-way bound through CurrentID and CurrentViewID and their
 * change callbacks. Add and Remove queue an element ID in _focusAfterRender, which
 * OnAfterRenderAsync uses once, after the next render, to move focus through a script call.
 */
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

public partial class LocationList
{
   private const string PanelIDPrefix = "vp-location";

   /// <summary>
   /// Element ID to focus after the next render; null means no focus is pending.
   /// </summary>
   private string _focusAfterRender;

   [Parameter]
   [EditorRequired]
   public Storyboard Storyboard { get; set; }

   [Parameter]
   public Guid? CurrentID { get; set; }

   [Parameter]
   public EventCallback<Guid?> CurrentIDChanged { get; set; }

   [Parameter]
   public Guid? CurrentViewID { get; set; }

   [Parameter]
   public EventCallback<Guid?> CurrentViewIDChanged { get; set; }

   [Parameter]
   public EventCallback OnChanged { get; set; }

   [Parameter]
   public EventCallback OnCommitNow { get; set; }

   [Parameter]
   public EventCallback<Action<Storyboard>> OnListChange { get; set; }

   [Parameter]
   public EventCallback<ImageTarget> OnPickImage { get; set; }

   [Parameter]
   public EventCallback<string> OnReveal { get; set; }

   [Parameter]
   public EventCallback OnGoToBasePrompt { get; set; }

   /// <summary>
   /// Tab keys are location IDs in "N" format (32 hex digits, no hyphens), which Select parses back
   /// into a Guid.
   /// </summary>
   private IReadOnlyList<TabItem> Tabs => Storyboard.Locations
      .Select(location => new TabItem(KeyOf(location._id), LocationNames.Of(location))).ToList();

   private Location OpenLocation
   {
      get
      {
         // Null when the resolver yields no ID or when that ID no longer matches any location.
         var resolved = CurrentCardTracker.Resolve(CurrentID, Storyboard.Locations.Select(location => location._id));
         return resolved is not { } id
            ? null
            : Storyboard.Locations.FirstOrDefault(location => location._id == id);
      }
   }

   private static string KeyOf(Guid id) => id.ToString("N");

   /// <summary>
   /// Null when the ID is null or has no entry in MediaByID.
   /// </summary>
   private MediaItem ImageFor(Guid? id) =>
      id is { } value && MediaByID.TryGetValue(value, out var item) ? item : null;

   private async Task Select(string key)
   {
      // A key that is not an "N"-format Guid is ignored, and no callback fires.
      if (!Guid.TryParseExact(key, "N", out var id))
      {
         return;
      }

      // The view selection is cleared before the new location is selected.
      await CurrentViewIDChanged.InvokeAsync(null);
      await CurrentIDChanged.InvokeAsync(id);
   }

   private async Task Add(string name)
   {
      var location = new Location
      {
         _id = Guid.NewGuid(),
         Name = name,
         BackdropPrompt = LocationPrompt.Default(name)
      };

      await OnListChange.InvokeAsync(storyboard =>
         storyboard.Locations = storyboard.Locations.Append(location).ToList());
      await CurrentIDChanged.InvokeAsync(location._id);
      // Queues focus on the new location's prompt input, which is expected to render with this ID.
      _focusAfterRender = $"loc-{location._id:N}-prompt";
   }

   private async Task Remove(Guid locationID)
   {
      var locations = Storyboard.Locations;
      var index = locations.FindIndex(location => location._id == locationID);
      // The neighbour is read before removal. For [A,B,C], removing B selects A, and removing A
      // selects B. Removing the only location selects null.
      var neighbour = index > 0 ? locations[index - 1] : locations.Count > 1 ? locations[1] : null;

      await OnListChange.InvokeAsync(storyboard => VideoProducerContext.Core.Domain.Storyboards.Logic.Locations.Remove(storyboard, locationID));
      await CurrentIDChanged.InvokeAsync(neighbour?._id);
      // With no neighbour, focus goes to the add-location input; otherwise it goes to the
      // neighbour's tab.
      _focusAfterRender = neighbour is null
         ? RecordTabs.AddInputIDFor("location")
         : RecordTabs.TabID(PanelIDPrefix, KeyOf(neighbour._id));
      // Requests a render so that OnAfterRenderAsync runs and applies the queued focus.
      StateHasChanged();
   }

   private async Task<Guid?> AddView(Guid locationID, string name)
   {
      // Set inside the delegate. It stays null if the delegate isn't run or the location is
      // missing, so the method then returns null.
      LocationView added = null;
      await OnListChange.InvokeAsync(storyboard =>
      {
         var location = storyboard.Locations.FirstOrDefault(location => location._id == locationID);
         if (location is not null)
         {
            added = LocationViews.Add(location, name);
         }
      });
      return added?._id;
   }

   private Task RemoveView(Guid locationID, Guid viewID) =>
      OnListChange.InvokeAsync(storyboard => LocationViews.Remove(storyboard, locationID, viewID));

   private Task ReplaceMain(Guid locationID, Guid replacementViewID) =>
      OnListChange.InvokeAsync(storyboard =>
         LocationViews.ReplaceMain(storyboard, locationID, replacementViewID));

   /// <summary>
   /// Storyboard mutation that does nothing when the location or view is not found.
   /// </summary>
   private static void ClearViewImage(Storyboard storyboard, Guid locationID, Guid viewID)
   {
      var location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID);
      var view = location?.Views.FirstOrDefault(candidate => candidate._id == viewID);
      if (view is not null)
      {
         view.MediaItemID = null;
      }
   }

   /// <summary>
   /// Does nothing when no location has the given ID.
   /// </summary>
   private static void ClearReference(Storyboard storyboard, Guid locationID)
   {
      var location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID);
      if (location is not null)
      {
         location.ReferenceMediaItemID = null;
      }
   }

   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      if (_focusAfterRender is null)
      {
         return;
      }

      // The target is copied and the field cleared before the await, so each queued focus is
      // applied once.
      var target = _focusAfterRender;
      _focusAfterRender = null;
      await Script.Invoke("focusElement", target);
   }

   [Inject]
   private VideoProducerScript Script { get; set; }

   /// <summary>
   /// Defaults to an empty dictionary so ImageFor can look up images even when the parent passes
   /// none.
   /// </summary>
   [Parameter]
   public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();
}
