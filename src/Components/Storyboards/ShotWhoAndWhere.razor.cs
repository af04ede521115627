/*
 * Edits who is in one shot, which props it holds and where it happens, without changing any of
 * that itself. Each handler builds a new ShotFields from the Fields parameter with a `with`
 * expression and sends it through OnChanged, so an edit shows up only once the parent passes the
 * new Fields back in. Readiness requirements are looked up by kind and subject ID to find what
 * still needs a reference, and navigation is handed to the parent through the OnGoTo and OnOpen
 * callbacks. After a row is added or removed, an element ID is queued and then focused through the
 * injected script once the next render is done. The separate-prompts panel stays open only for the
 * draft it was opened on, and only while that draft counts as crowded.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>Who and where: how many people, who they are, and where it happens, one box per question.</summary>
public partial class ShotWhoAndWhere : ComponentBase
{
   /// <summary>The storyboard being edited.</summary>
   [Parameter, EditorRequired] public global::TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model.Storyboard Storyboard { get; set; } = default!;

   /// <summary>The shot being edited.</summary>
   [Parameter, EditorRequired] public Keyframe Draft { get; set; } = default!;

   /// <summary>
   /// Its Requirements are searched by kind and subject ID to find the reference need of each
   /// character, place and view.
   /// </summary>
   [Parameter, EditorRequired] public KeyframeReadiness Readiness { get; set; } = default!;

   /// <summary>The shot's working fields.</summary>
   [Parameter, EditorRequired] public ShotFields Fields { get; set; } = ShotFields.Empty;

   /// <summary>Where to look for a character's, a prop's and a location's photo.</summary>
   [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

   [Parameter] public string Heading { get; set; } = "";

   /// <summary>
   /// Receives every edited ShotFields, because no handler assigns Fields directly.
   /// </summary>
   [Parameter] public EventCallback<ShotFields> OnChanged { get; set; }

   /// <summary>
   /// GoTo calls this for any requirement kind other than a place or a view, and
   /// GoFromSeparatePrompts calls it for any attachment kind it does not match; both pass the
   /// subject ID.
   /// </summary>
   [Parameter] public EventCallback<Guid> OnGoToCharacter { get; set; }

   [Parameter] public EventCallback<Guid> OnGoToLocation { get; set; }

   /// <summary>
   /// Gets the view's subject ID, from a requirement or from an attachment.
   /// </summary>
   [Parameter] public EventCallback<Guid> OnGoToLocationView { get; set; }

   /// <summary>
   /// Invoked with no argument for a base prompt attachment.
   /// </summary>
   [Parameter] public EventCallback OnGoToBasePrompt { get; set; }

   [Parameter] public EventCallback OnOpenCharactersTab { get; set; }

   [Parameter] public EventCallback OnOpenLocationsTab { get; set; }

   /// <summary>
   /// Prop attachments open the props tab as a whole, not a single prop.
   /// </summary>
   [Parameter] public EventCallback OnOpenPropsTab { get; set; }

   /// <summary>Whether the "more" disclosure is open.</summary>
   [Parameter] public bool IsMoreOpen { get; set; }

   /// <summary>
   /// RemoveCharacter calls this only while IsMoreOpen is false, because the callback toggles the
   /// disclosure and calling it while open would close it.
   /// </summary>
   [Parameter] public EventCallback OnToggleMore { get; set; }

   /// <summary>
   /// Used only to call "focusElement" after a render.
   /// </summary>
   [Inject] private VideoProducerScript Script { get; set; } = default!;

   /// <summary>
   /// Indexed by count, so index 0 is "No", CountWord(0) is "No" and CountWord(3) is "Three".
   /// </summary>
   private static readonly string[] _countWords =
   {
      "No", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine"
   };

   /// <summary>
   /// Ten or more falls back to invariant digits: a count of 12 gives "12".
   /// </summary>
   private static string CountWord(int count) =>
      count < _countWords.Length ? _countWords[count] : count.ToString(CultureInfo.InvariantCulture);

   /// <summary>
   /// The ID to focus after the next render, or null when nothing is queued.
   /// </summary>
   private string? _focusAfterRender;
   /// <summary>
   /// Cleared by OnParametersSet when the draft changes or is no longer crowded.
   /// </summary>
   private bool _isSeparateOpen;
   /// <summary>
   /// The draft ID the panel was opened for; OnParametersSet compares it with Draft._id.
   /// </summary>
   private Guid _separateOpenFor;



   /// <summary>
   /// Element IDs used in the markup; AddCharacterID, NoOneOnScreenID and AddPropID are also the
   /// focus targets after a removal.
   /// </summary>
   public const string GoID = "vp-shot-who-go";

   public const string AddCharacterID = "vp-shot-add-character";

   public const string NoOneOnScreenID = "vp-shot-no-one";

   public const string LocationSelectID = "vp-shot-location";

   public const string LocationViewSelectID = "vp-shot-location-view";

   public const string OpenLocationsTabID = "vp-shot-open-locations";

   public const string CrowdedID = "vp-shot-crowded";

   public const string SeparatePromptsID = "vp-shot-separate-prompts";

   public const string AddPropID = "vp-shot-add-prop";

   public const string OpenPropsTabID = "vp-shot-open-props";

   /// <summary>The row of position <paramref name="position"/> answers to a query by it, so a query re-finds that select.</summary>
   public static string CharacterSelectID(int position) => $"vp-shot-character-{position}";

   /// <summary>
   /// Position-keyed like CharacterSelectID, so position 2 gives "vp-shot-outfit-2"; after a
   /// removal the later rows shift down and each ID names the row that now holds that position.
   /// </summary>
   public static string OutfitSelectID(int position) => $"vp-shot-outfit-{position}";

   public static string RemoveCharacterID(int position) => $"vp-shot-remove-character-{position}";

   public static string PropSelectID(int position) => $"vp-shot-prop-{position}";

   public static string PropStateSelectID(int position) => $"vp-shot-prop-state-{position}";

   public static string RemovePropID(int position) => $"vp-shot-remove-prop-{position}";

   /// <summary>The requirement for the picked view's reference, else for the picked place's.</summary>
   private KeyframeRequirement? PlaceReferenceRequirement
   {
      // Null when no place is picked. A picked view's requirement wins when Readiness lists one;
      // otherwise this falls back to the place's requirement, which can also be null.
      get
      {
         if (Fields.LocationID is not { } locationID) return null;
         if (Fields.LocationViewID is { } viewID
             && ReferenceRequirement(KeyframeRequirementKind.LocationView, viewID) is { } viewRequirement)
            return viewRequirement;
         return ReferenceRequirement(
            KeyframeRequirementKind.Location,
            locationID
         );

      }
   }

   /// <summary>
   /// The first requirement that matches both kind and subject, or null when Readiness lists none.
   /// </summary>
   private KeyframeRequirement? ReferenceRequirement(KeyframeRequirementKind kind, Guid subjectID) =>
      Readiness.Requirements.FirstOrDefault(requirement =>
         requirement.Kind == kind && requirement.SubjectID == subjectID);

   /// <summary>The first character, place or view reference that is still missing.</summary>
   private KeyframeRequirement? FirstMissingReference =>
      Readiness.Requirements.FirstOrDefault(requirement =>
         (requirement.Kind is KeyframeRequirementKind.Character
            or KeyframeRequirementKind.Location
            or KeyframeRequirementKind.LocationView)
         && !requirement.IsMet);

   /// <summary>The picked place's name, for a view's requirement only.</summary>
   private string? LocationNameFor(KeyframeRequirement requirement)
   {
      // The place name comes from the currently picked Fields.LocationID, not from the
      // requirement. It is null when no place is picked or the picked ID matches no saved
      // location.
      if (requirement.Kind != KeyframeRequirementKind.LocationView) return null;
      return LinkableLocations
         .FirstOrDefault(location =>  location._id == Fields.LocationID)
         ?.Name;
   }

   /// <summary>The requirement's subject name; a view's is worded with its place's name.</summary>
   private string? NeedSubject(KeyframeRequirement requirement)
   {
      // Every kind but a view is named by its own SubjectName.
      if (requirement.Kind != KeyframeRequirementKind.LocationView) return requirement.SubjectName;

      // The place name passed here can be null.
      return KeyframeNeedNames.ViewSubject(requirement, LocationNameFor(requirement));
   }

   /// <summary>The sheets a row can pick: its own, and any that no other row holds.</summary>
   private IEnumerable<CharacterSheet> SheetsFor(int position) =>
      LinkableSheets.Where(sheet =>
      {
         // A sheet is offered when every row either is this row or links another sheet. Example:
         // with rows [A, B], position 0 is offered A (its own) and an unlinked C, but not B, which
         // row 1 holds.
         return Fields.Characters.Select((link, index) => (link, index))
               .All(other => other.index == position ||
                  other.link.CharacterSheetID != sheet._id);
      });

   /// <summary>
   /// The first saved sheet no row links, in storyboard order; null once all are linked, which
   /// makes AddCharacter do nothing.
   /// </summary>
   private CharacterSheet? NextUnlinkedSheet =>
      LinkableSheets.FirstOrDefault(sheet =>
         Fields.Characters.All(link => link.CharacterSheetID != sheet._id));

   /// <summary>The storyboard's saved sheets.</summary>
   private List<CharacterSheet> LinkableSheets =>
      Storyboard.CharacterSheets.Where(sheet => sheet._id != Guid.Empty).ToList();

   /// <summary>
   /// Null for an unknown ID, and for Guid.Empty, because LinkableSheets drops unsaved sheets.
   /// </summary>
   private CharacterSheet? SheetOf(Guid sheetID) => LinkableSheets.FirstOrDefault(sheet => sheet._id == sheetID);

   /// <summary>The picture a pick of <paramref name="link"/> names: the version it names, else the sheet.</summary>
   private static Guid? CharacterImageID(
      CharacterSheet sheet,
      KeyframeCharacter link) => (link.CharacterVariantID is { } variantID
                        ? sheet.Variants.FirstOrDefault(variant => variant._id == variantID)?.MediaItemID
                        : null)
                     ?? sheet.ReferenceMediaItemID;


   /// <summary>The storyboard's saved locations.</summary>
   private List<Location> LinkableLocations =>
      Storyboard.Locations.Where(location => location._id != Guid.Empty).ToList();

   /// <summary>
   /// The picture a pick of <see cref="Fields"/> names: the view it names, else
   /// the place. A view that does not belong to the place gives no picture.
   /// </summary>
   private Guid? LocationImageID
   {
      // Null when no place is picked, or when the picked ID is not a saved location.
      get
      {
         if (Fields.LocationID is not { } locationID
             || LinkableLocations.FirstOrDefault(location =>
                 location._id == locationID) is not { } location)
            return null;

         // With no view picked, the place's own reference picture is used.
         if (Fields.LocationViewID is not { } viewID) return location.ReferenceMediaItemID;
         // A view ID that is not among this place's views gives null rather than the place's
         // picture.
         return location.Views.FirstOrDefault(view => view._id == viewID)?.MediaItemID;
      }
   }

   /// <summary>
   /// A real thumbnail only when the ID is set, found in MediaByID and not marked missing;
   /// otherwise an empty placeholder span hidden from assistive technology.
   /// </summary>
   private RenderFragment Thumb(Guid? mediaItemID) => mediaItemID is { } id && MediaByID.TryGetValue(id, out var media) && !media.IsMissing
      ? builder =>
      {
         // The sequence numbers 298 to 305 are fixed per call site; Blazor's diffing matches
         // frames between renders by them, so each must stay constant and distinct.
         builder.OpenElement(298, "span");
         builder.AddAttribute(299, "class", "vp-shot-cast-thumb");
         builder.OpenComponent<MediaThumb>(300);
         builder.AddComponentParameter(301, "RelativePath", media.RelativePath);
         builder.AddComponentParameter(302, "Kind", media.Kind);
         // Thumbnails are square whatever the media's own shape.
         builder.AddComponentParameter(303, "AspectRatio", "1 / 1");
         builder.CloseComponent();
         builder.CloseElement();
         builder.AddMarkupContent(304, "\n");
      }
      : builder => builder.AddMarkupContent(305, "<span class=\"vp-shot-cast-thumb is-empty\" aria-hidden=\"true\"></span>");

    /// <summary>A place and a view go to their own pages; every other kind is the characters page's.</summary>
   private Task GoTo(KeyframeRequirement requirement) => requirement.Kind switch
   {
      KeyframeRequirementKind.Location => OnGoToLocation.InvokeAsync(requirement.SubjectID),
      KeyframeRequirementKind.LocationView => OnGoToLocationView.InvokeAsync(requirement.SubjectID),
      _ => OnGoToCharacter.InvokeAsync(requirement.SubjectID)
   };

   /// <summary>
   /// Runs after every render but acts only when an ID is queued.
   /// </summary>
   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      if (_focusAfterRender is not { } id) return;
      // Cleared before the await, so a render that happens during the script call does not focus
      // the same element again.
      _focusAfterRender = null;
      await Script.Invoke("focusElement", new object[] { id });
   }



   private async Task AddCharacter()
   {
      // Does nothing when every saved sheet is already linked.
      var sheet = NextUnlinkedSheet;
      if (sheet is not null)
      {
         // The new row's index is the old count: with 2 rows the new row is at position 2, and the
         // focus goes to "vp-shot-character-2".
         var position = Fields.Characters.Length;
         // The new row names only its sheet, with no outfit.
         await Change(Fields with
         {
            Characters = Fields.Characters.Add(
                 new KeyframeCharacter(sheet._id)
              )
         });
         _focusAfterRender = CharacterSelectID(position);
         // Forces a render so OnAfterRenderAsync sees the queued ID even if the parent does not
         // render again.
         StateHasChanged();
      }
   }

   private async Task RemoveCharacter(int position)
   {
      // Computed before Change so that canAdd reflects the list after the removal.
      var remaining = Fields.Characters.RemoveAt(position);
      // Example: with sheets A and B and rows [A, B], removing position 1 leaves [A]; B is free,
      // so canAdd is true and the focus goes to "add".
      var canAdd = !Fields.NoOneOnScreen
                        && LinkableSheets.Any(sheet => remaining.All(link => link.CharacterSheetID != sheet._id));

      await Change(Fields with { Characters = remaining });
      if (!canAdd && !IsMoreOpen) await OnToggleMore.InvokeAsync();

      // The focus goes to "add" while there is something left to add, else to "no one on screen".
      _focusAfterRender = canAdd ? AddCharacterID : NoOneOnScreenID;
      StateHasChanged();
   }

   /// <summary>
   /// The picked value is a sheet ID.
   /// </summary>
   private Task CharacterChanged(
      int position,
      ChangeEventArgs e
   )
   {
      // A value that is not a Guid leaves the row unchanged.
      if (!Guid.TryParse(Text(e), out var sheetID)) return Task.CompletedTask;
      // The row is replaced by a fresh KeyframeCharacter, so an outfit picked for the previous
      // sheet is dropped.
      return Change(Fields with
      {
         Characters = Fields.Characters.SetItem(
             position,
               new KeyframeCharacter(sheetID)
        )
      });
   }

   private Task OutfitChanged(
      int position,
      ChangeEventArgs e
   )
   {
      // The current row is read first so that only its outfit changes.
      var character = Fields.Characters[position];
      // An empty or non-Guid value clears the outfit, and CharacterImageID then falls back to the
      // sheet's reference picture.
      var variantID = Guid.TryParse(Text(e), out var picked) ? picked : (Guid?)null;
      return Change(Fields with
      {
         Characters = Fields.Characters.SetItem(
            position,
            character with
            {
                CharacterVariantID = variantID
            }
         )
      });
   }

   /// <summary>The storyboard's saved props.</summary>
   private List<Prop> LinkableProps =>
      Storyboard.Props.Where(prop => prop._id != Guid.Empty).ToList();

   /// <summary>
   /// Null for an unknown ID or Guid.Empty, because LinkableProps drops unsaved props.
   /// </summary>
   private Prop? PropOf(Guid propID) => LinkableProps.FirstOrDefault(prop => prop._id == propID);

   /// <summary>The props a row can pick: its own, and any that no other row holds.</summary>
   private IEnumerable<Prop> PropsFor(int position) =>
      LinkableProps.Where(prop =>
      {
         // The same rule as SheetsFor: this row's own prop plus any prop no other row holds.
         return Fields.Props.Select((link, index) => (link, index))
               .All(other => other.index == position ||
                  other.link.PropID != prop._id);
      });

   /// <summary>
   /// The first saved prop no row links; null makes AddProp do nothing.
   /// </summary>
   private Prop? NextUnlinkedProp =>
      LinkableProps.FirstOrDefault(prop =>
         Fields.Props.All(link => link.PropID != prop._id));

   /// <summary>The picture of the picked state, else of the prop, whichever is on hand first.</summary>
   private Guid? PropImageID(
      Prop? prop,
      PropState? state
   ) => prop is null
      ? null
      : new Guid?[] { state?.MediaItemID, prop.ReferenceMediaItemID }
         .FirstOrDefault(id =>
              id is { } mediaItemID
           && MediaByID.TryGetValue(
            mediaItemID,
            out var media
         )
           && !media.IsMissing);

   private async Task AddProp()
   {
      var prop = NextUnlinkedProp;
      if (prop is not null)
      {
         // The new row's index is the old count, and its select gets the focus.
         var position = Fields.Props.Length;
         await Change(Fields with
         {
            Props = Fields.Props.Add(
                 new KeyframeProp(prop._id)
              )
         });
         _focusAfterRender = PropSelectID(position);
         StateHasChanged();
      }
   }

   private async Task RemoveProp(int position)
   {
      // An unlike characters, removing a prop never opens the "more" disclosure.
      var remaining = Fields.Props.RemoveAt(position);

      await Change(Fields with { Props = remaining });

      // The row is gone, and with it the button that had the focus; the focus
      // falls on the question's "add".
      _focusAfterRender = AddPropID;
      // Forces a render so the queued focus is applied.
      StateHasChanged();
   }

   private Task PropChanged(
      int position,
      ChangeEventArgs e
   )
   {
      // A new prop replaces the row, dropping the state picked for the old prop.
      if (!Guid.TryParse(Text(e), out var propID)) return Task.CompletedTask;
      return Change(Fields with
      {
         Props = Fields.Props.SetItem(
             position,
               new KeyframeProp(propID)
        )
      });
   }

   private Task PropStateChanged(
      int position,
      ChangeEventArgs e
   )
   {
      // An empty or non-Guid value clears the state.
      Guid? stateID = Guid.TryParse(Text(e), out var picked) ? picked : null;
      return Change(Fields with
      {
         Props = Fields.Props.SetItem(
             position,
                  Fields.Props[position] with
                  {
                     PropStateID = stateID
                  }
        )
      });
   }

   /// <summary>
   /// Only a boxed bool true turns it on; null or any other value, including the string "true",
   /// turns it off.
   /// </summary>
   private Task NoOneOnScreenChanged(ChangeEventArgs e) => Change(Fields with
   {
      NoOneOnScreen = e.Value is true
   });

   /// <summary>
   /// A view belongs to its place, so picking another place drops the view.
   /// </summary>
   private Task LocationChanged(ChangeEventArgs e)
   {
      // An empty or non-Guid value clears the place.
      Guid? locationID = Guid.TryParse(Text(e), out var picked) ? picked : null;
      // Picking the same place again keeps its view; any other place, or none, drops the view.
      // Example: place P with view V, then picking Q gives LocationViewID null.
      return Change(Fields with
      {
         LocationID = locationID,
         LocationViewID = locationID == Fields.LocationID
             ? Fields.LocationViewID : null
      });
   }

   /// <summary>
   /// The view ID is stored as picked; LocationImageID gives no picture if it is not one of the
   /// place's views.
   /// </summary>
   private Task LocationViewChanged(ChangeEventArgs e) => Change(Fields with
   {
      LocationViewID = Guid.TryParse(Text(e), out var picked) ? picked : null
   });

   /// <summary>
   /// A null value becomes an empty string, which Guid.TryParse rejects.
   /// </summary>
   private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? "";

   /// <summary>
   /// Every edit goes through here to the parent.
   /// </summary>
   private Task Change(ShotFields fields) => OnChanged.InvokeAsync(fields);

   protected override void OnParametersSet()
   {
      if (!_isSeparateOpen) return;

      // Closes the panel when the parent passes a different draft, or when
      // SeparatePrompts.IsCrowded no longer holds for this one.
      if (Draft._id != _separateOpenFor || !SeparatePrompts.IsCrowded(Draft))
         _isSeparateOpen = false;
   }

   private void OpenSeparatePrompts()
   {
      _isSeparateOpen = true;
      // Recorded so OnParametersSet can tell when the draft has changed.
      _separateOpenFor = Draft._id;
   }

   private void CloseSeparatePrompts() => _isSeparateOpen = false;

   private Task GoFromSeparatePrompts(PromptAttachment attachment)
   {
      // The panel closes before any navigation starts.
      _isSeparateOpen = false;
      return attachment.Kind switch
      {
         PromptAttachmentKind.Location => OnGoToLocation.InvokeAsync(attachment.SubjectID),
         PromptAttachmentKind.LocationView => OnGoToLocationView.InvokeAsync(attachment.SubjectID),
         PromptAttachmentKind.BasePrompt => OnGoToBasePrompt.InvokeAsync(),
         PromptAttachmentKind.Prop => OnOpenPropsTab.InvokeAsync(),
         _ => OnGoToCharacter.InvokeAsync(attachment.SubjectID)
      };
   }
}
