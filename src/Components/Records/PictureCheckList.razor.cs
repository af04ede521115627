/*
 * Shows a button counting the storyboard's flagged pictures, and when it is toggled open, a list
 * of them in which each entry opens that picture. The flagged records are worked out again from
 * Storyboard on each parameter set, and nothing at all is rendered while there are none. The open
 * state in _isOpen is shared: the button toggles it, Escape anywhere inside the wrapper clears it,
 * picking an entry clears it before OnOpen is raised, and an empty result clears it too.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// The pictures of a storyboard that are flagged for the operator to check, behind a
/// button that opens a list of them, each one opening its own view.
/// </summary>
public class PictureCheckList : ComponentBase
{
   [Parameter] public Storyboard? Storyboard { get; set; }

   /// <summary>
   /// Starts empty, and a null Storyboard keeps it empty, so the component renders nothing.
   /// </summary>
   IReadOnlyList<PictureRecord> _flagged = Array.Empty<PictureRecord>();

   [Parameter] public string ID { get; set; } = "vp-picture-checks";

   /// <summary>
   /// Opens one of the listed pictures in its own view.
   /// </summary>
   [Parameter]
   public EventCallback<PictureRecord> OnOpen { get; set; }

   /// <summary>
   /// Ties the button's aria-controls to the list's id; with the default ID this is
   /// "vp-picture-checks-list".
   /// </summary>
   string ListID => ID + "-list";

   protected override void BuildRenderTree(RenderTreeBuilder __builder)
   {
      if(_flagged.Count > 0) {
         __builder.OpenElement(0, "div");
         __builder.AddAttribute(1, "class", "vp-picture-checks");
         __builder.AddAttribute(2, "data-picture-check-count", _flagged.Count);
         // Handled on the wrapper, so Escape closes the list whether focus is on the toggle button
         // or on any entry inside it.
         __builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
         __builder.OpenElement(4, "button");
         __builder.AddAttribute(5, "type", "button");
         __builder.AddAttribute(6, "id", ID);
         __builder.AddAttribute(7, "class", "vp-btn vp-btn-tiny vp-callout-warning");
         __builder.AddAttribute(8, "aria-expanded", _isOpen ? "true" : "false");
         __builder.AddAttribute(9, "aria-controls", ListID);
         __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
         // One gives "1 picture to check", three gives "3 pictures to check".
         __builder.AddContent(11, _flagged.Count == 1 ? "1 picture to check" : $"{_flagged.Count} pictures to check");
         __builder.CloseElement();

         if(_isOpen) {
            __builder.OpenElement(12, "ul");
            __builder.AddAttribute(13, "id", ListID);
            __builder.AddAttribute(14, "class", "vp-picture-checks-list");
            __builder.AddAttribute(15, "aria-label", "Pictures to check");
            __builder.AddAttribute(16, "data-picture-check-list");
            foreach(PictureRecord record in _flagged) {
               __builder.OpenElement(17, "li");
               __builder.OpenElement(18, "button");
               __builder.AddAttribute(19, "type", "button");
               __builder.AddAttribute(20, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
               __builder.AddAttribute(21, "data-picture-check-record", record.ID);
               // Each iteration's record is its own variable, so every button opens the record it
               // was rendered for.
               __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(record)));
               __builder.OpenElement(23, "span");
               __builder.AddContent(24, record.Label);
               __builder.CloseElement();
               __builder.OpenElement(25, "span");
               __builder.AddAttribute(26, "class", "vp-picture-checks-kind");
               __builder.AddContent(27, KindName(record.Kind));
               __builder.CloseElement();
               __builder.CloseElement();
               __builder.CloseElement();
            }

            __builder.CloseElement();
         }

         __builder.CloseElement();
      }
   }

   protected override void OnParametersSet()
   {
      // Runs on every parameter set, so the list follows whichever storyboard is passed in, even
      // the same one changed.
      _flagged = Storyboard is null ? Array.Empty<PictureRecord>() : PictureStamps.Flagged(Storyboard);

      // An empty list is not rendered, so it does not stay open.
      if(_flagged.Count == 0)
         _isOpen = false;
   }

   /// <summary>
   /// Not a parameter, so it lasts across renders until one of the handlers changes it.
   /// </summary>
   bool _isOpen;

   void Toggle()
   {
      _isOpen = !_isOpen;
   }

   void KeyDown(KeyboardEventArgs e)
   {
      if(e.Key == "Escape")
         _isOpen = false;
   }

   async Task Open(PictureRecord record)
   {
      // The list is shut before the caller is told, so it is already closed when the chosen
      // picture's view opens.
      _isOpen = false;
      await OnOpen.InvokeAsync(record);
   }

   /// <summary>
   /// A kind not listed gives an empty string, leaving the kind span empty.
   /// </summary>
   static string KindName(PictureRecordKind kind) => kind switch
   {
      PictureRecordKind.Start => "Start image",
      PictureRecordKind.CharacterSheet => "Character sheet",
      PictureRecordKind.Outfit => "Outfit",
      PictureRecordKind.Prop => "Prop",
      PictureRecordKind.PropState => "Prop state",
      PictureRecordKind.Place => "Location",
      PictureRecordKind.PlaceView => "Location view",
      _ => ""
   };
}
