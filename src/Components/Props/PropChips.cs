using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.VideoProducerContext.Blick.Components.Props
{
   /// <summary>
   /// The Props chips shown for a shot: up to <c>Limit</c> of a shot's prop links,
   /// with the rest folded into a "+N" chip whose tooltip names what it hides.
   /// Renders nothing when the shot names no props — blank is "no props".
   ///
   /// Every chip is resolved from the storyboard's props each time it renders, so a
   /// renamed prop or Prop state shows its new name. A tag whose prop is gone or whose
   /// state was removed shows a placeholder instead of vanishing (see
   /// PropDisplayNames.Chip); a chip whose prop exists carries that prop's colour
   /// mark (PropColourMark).
   /// </summary>
   public class PropChips : ComponentBase
   {
      [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = null!;
      [Parameter, EditorRequired] public Keyframe Keyframe { get; set; } = null!;

      /// <summary>Null shows them all.</summary>
      [Parameter] public int? Limit { get; set; }

      /// <summary>
      /// With 5 links and Limit 3, three chips show and a "+2" chip holds the rest. A Limit at or
      /// above the count, or a null Limit, shows them all.
      /// </summary>
      IReadOnlyList<KeyframeProp> Shown => Limit is { } max && Keyframe.Props.Count > max
         ? Keyframe.Props.Take(max).ToList() : Keyframe.Props;

      /// <summary>
      /// These are always the links after Shown, so no link is both shown and hidden.
      /// </summary>
      IReadOnlyList<KeyframeProp> Hidden => Keyframe.Props.Skip(Shown.Count).ToList();

      Prop? PropOf(KeyframeProp link) =>
         Storyboard.Props.FirstOrDefault(prop => prop._id == link.PropID);

      protected override void BuildRenderTree(RenderTreeBuilder builder)
      {
         // No list is rendered at all, not an empty one.
         if (Keyframe.Props.Count == 0) return;

         builder.OpenElement(0, "ul");
         builder.AddAttribute(1, "class", "vp-prop-chips");
         builder.AddAttribute(2, "aria-label", "Props in this shot");
         foreach (var link in Shown)
         {
            var label = PropDisplayNames.Chip(Storyboard, link);
            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", "vp-prop-chip");
            builder.AddAttribute(5, "title", label);
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "vp-prop-chip-text");
            builder.AddContent(8, label);
            builder.CloseElement();
            // A tag whose prop is gone gets its placeholder label but no colour mark.
            // PropColourMark itself renders nothing for the default rule.
            if (PropOf(link) is { } prop)
            {
               builder.OpenComponent<PropColourMark>(9);
               builder.AddComponentParameter(10, nameof(PropColourMark.Rule), prop.ColourRule);
               builder.CloseComponent();
            }
            builder.CloseElement();
         }

         // Hidden is read once, because each read builds a new list.
         var hidden = Hidden;
         if (hidden.Count > 0)
         {
            var names = string.Join(", ", hidden.Select(link => PropDisplayNames.Chip(Storyboard, link)));
            builder.OpenElement(11, "li");
            builder.AddAttribute(12, "class", "vp-prop-chip is-more");
            builder.AddAttribute(13, "title", names);
            // The visible text is only "+2". This label names the hidden chips, as in "2 more:
            // Chair, Lamp".
            builder.AddAttribute(14, "aria-label", $"{hidden.Count} more: {names}");
            builder.AddContent(15, "+");
            builder.AddContent(16, hidden.Count);
            builder.CloseElement();
         }
         builder.CloseElement();
      }
   }
}
