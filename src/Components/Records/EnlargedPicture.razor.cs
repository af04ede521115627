using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Records;

/// <summary>
/// A picture enlarged in a full-size modal, with its title above it.
///
/// When there are at least two pictures, a pair of arrow buttons and the arrow keys move to
/// the one before or after, and a counter shows the position out of how many there are.
/// </summary>
public class EnlargedPicture : ComponentBase
{
   /// <summary>
   /// These ids are fixed, so only one viewer can be on a page without ids repeating.
   /// </summary>
   public const string PreviousID = "vp-shot-image-previous";
   public const string NextID = "vp-shot-image-next";
   public const string CounterID = "vp-shot-image-counter";

   /// <summary>
   /// The id of the element that holds the picture.
   /// </summary>
   [Parameter, EditorRequired] public string ID { get; set; } = "";

   /// <summary>
   /// Its _id is read on every render, so it has to be set before the first one.
   /// </summary>
   [Parameter, EditorRequired] public MediaItem Image { get; set; } = null!;

   /// <summary>
   /// The title of the surrounding modal.
   /// </summary>
   [Parameter, EditorRequired] public string Title { get; set; } = "";

   /// <summary>
   /// The spoken name of the picture, since the holder is given role img.
   /// </summary>
   [Parameter, EditorRequired] public string AccessibleName { get; set; } = "";

   [Parameter, EditorRequired] public EventCallback OnClose { get; set; }

   /// <summary>
   /// How many pictures there are to move between, a count of one or less shows neither the
   /// arrow buttons nor the counter.
   /// </summary>
   [Parameter] public int Count { get; set; } = 1;

   /// <summary>
   /// The place of the picture shown, one based.
   /// </summary>
   [Parameter] public int Position { get; set; } = 1;

   /// <summary>
   /// Moves to the picture before or after, <c>-1</c> or <c>1</c>, from the arrow buttons
   /// and the arrow keys alike.
   /// </summary>
   [Parameter] public EventCallback<int> OnStep { get; set; }

   /// <summary>
   /// Unmatched attributes go onto the element that holds the picture.
   /// </summary>
   [Parameter(CaptureUnmatchedValues = true)]
   public IReadOnlyDictionary<string, object>? Attributes { get; set; }

   protected override void BuildRenderTree(RenderTreeBuilder __builder)
   {
      __builder.OpenElement(0, "div");
      __builder.AddAttribute(1, "class", "vp-shot-viewer");
      // The handler sits on the div that wraps the modal, so key presses from anything inside it
      // bubble up to it.
      __builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, StepFromKey));
      __builder.OpenComponent<ModalShell>(3);
      __builder.AddComponentParameter(4, "Title", Title);
      __builder.AddComponentParameter(5, "Size", ModalSize.Full);
      __builder.AddComponentParameter(6, "ClosesOnBackdropClick", true);
      __builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create(this, OnClose));
      __builder.AddAttribute(8, "ChildContent", (RenderFragment)(__builder2 => {
         __builder2.OpenElement(9, "div");
         __builder2.AddAttribute(10, "class", "vp-shot-viewer-stage");
         __builder2.OpenElement(11, "div");
         __builder2.AddAttribute(12, "id", ID);
         __builder2.AddAttribute(13, "class", "vp-modal-image");
         __builder2.AddAttribute(14, "role", "img");
         __builder2.AddAttribute(15, "aria-label", AccessibleName);
         __builder2.AddAttribute(16, "data-media-id", Image._id);
         // Added after the fixed attributes, so a caller's id, class, role or aria-label replaces
         // the one set above.
         __builder2.AddMultipleAttributes(17, Attributes);
         __builder2.OpenComponent<MediaThumb>(18);
         __builder2.AddComponentParameter(19, "RelativePath", Image.RelativePath);
         __builder2.AddComponentParameter(20, "Kind", Image.Kind);
         __builder2.AddComponentParameter(21, "AspectRatio", "16 / 9");
         // Keyed by the picture's id, so stepping to another picture builds a new thumb instead of
         // reusing the old one with new parameters.
         __builder2.SetKey(Image._id);
         __builder2.CloseComponent();
         __builder2.CloseElement();

         // With one picture there is nowhere to step, so the arrows and the counter are left out.
         if(Count > 1) {
            __builder2.OpenElement(22, "button");
            __builder2.AddAttribute(23, "type", "button");
            __builder2.AddAttribute(24, "id", PreviousID);
            __builder2.AddAttribute(25, "class", "vp-btn vp-shot-viewer-arrow vp-shot-viewer-previous");
            __builder2.AddAttribute(26, "aria-label", "Previous frame");
            __builder2.AddAttribute(27, "title", "Previous frame (Left arrow)");
            // Only the direction is sent. Wrapping or stopping at the ends is left to the caller,
            // and Position is not checked here.
            __builder2.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStep.InvokeAsync(-1)));
            __builder2.AddMarkupContent(29, "<svg aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 12 12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M7.5 2L3.5 6l4 4\"></path></svg>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(30, "\n                ");
            __builder2.OpenElement(31, "button");
            __builder2.AddAttribute(32, "type", "button");
            __builder2.AddAttribute(33, "id", NextID);
            __builder2.AddAttribute(34, "class", "vp-btn vp-shot-viewer-arrow vp-shot-viewer-next");
            __builder2.AddAttribute(35, "aria-label", "Next frame");
            __builder2.AddAttribute(36, "title", "Next frame (Right arrow)");
            __builder2.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStep.InvokeAsync(1)));
            __builder2.AddMarkupContent(38, "<svg aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 12 12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4.5 2l4 4-4 4\"></path></svg>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(39, "\n                ");
            __builder2.OpenElement(40, "span");
            __builder2.AddAttribute(41, "id", CounterID);
            __builder2.AddAttribute(42, "class", "vp-shot-viewer-counter");
            // A screen reader announces the new position after each step.
            __builder2.AddAttribute(43, "aria-live", "polite");
            __builder2.AddAttribute(44, "data-position", Position);
            __builder2.AddAttribute(45, "data-count", Count);
            // For example, "3 / 7" for Position 3 of Count 7.
            __builder2.AddContent(46, Position);
            __builder2.AddContent(47, " / ");
            __builder2.AddContent(48, Count);
            __builder2.CloseElement();
         }

         __builder2.CloseElement();
      }));
      __builder.CloseComponent();
      __builder.CloseElement();
   }

   /// <summary>
   /// The arrow keys step, as the two arrow buttons do, read off the viewer rather than
   /// the picture's own element, so they step without the picture being clicked first.
   /// </summary>
   Task StepFromKey(KeyboardEventArgs args)
   {
      // Any modifier is let through untouched, so key combinations keep their own meaning.
      if(Count < 2 || args.AltKey || args.CtrlKey || args.ShiftKey || args.MetaKey)
         return Task.CompletedTask;

      return args.Key switch
         {
            "ArrowRight" => OnStep.InvokeAsync(1),
            "ArrowLeft" => OnStep.InvokeAsync(-1),
            _ => Task.CompletedTask
         };
   }
}
