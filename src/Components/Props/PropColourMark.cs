using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Props
{
   /// <summary>
   /// The black-and-white / always-colour mark carried on a Props chip: a small
   /// circle, filled for always colour and half filled for black and white.
   ///
   /// An inline SVG labelled with the rule's words, which are also its title.
   ///
   /// Renders nothing under the default setting, the same way <see cref="PropChips"/>
   /// renders nothing for a shot with no props.
   /// </summary>
   public class PropColourMark : ComponentBase
   {
      [Parameter] public PropColourRule Rule { get; set; }

      /// <summary>
      /// Any rule other than AlwaysColour, apart from the default that renders nothing, is drawn
      /// and worded as black and white.
      /// </summary>
      string RuleClass => Rule == PropColourRule.AlwaysColour ? "is-always-colour" : "is-black-and-white";
      string Words => Rule == PropColourRule.AlwaysColour ? "Always colour" : "Black and white";

      protected override void BuildRenderTree(RenderTreeBuilder builder)
      {
         if (Rule == default(PropColourRule)) return;

         builder.OpenElement(0, "svg");
         builder.AddAttribute(1, "class", "vp-prop-colour-mark " + RuleClass);
         builder.AddAttribute(2, "role", "img");
         builder.AddAttribute(3, "aria-label", Words);
         // This keeps the mark out of the tab order in browsers that make SVG focusable by
         // default.
         builder.AddAttribute(4, "focusable", "false");
         builder.AddAttribute(5, "width", "0.85em");
         builder.AddAttribute(6, "height", "0.85em");
         builder.AddAttribute(7, "viewBox", "0 0 16 16");
         builder.OpenElement(8, "title");
         builder.AddContent(9, Words);
         builder.CloseElement();
         if (Rule == PropColourRule.AlwaysColour)
         {
            builder.AddMarkupContent(10, "<circle cx=\"8\" cy=\"8\" r=\"6.5\" fill=\"currentColor\"></circle>");
         }
         else
         {
            // This draws an outline circle with its right half filled. The arc runs clockwise from
            // the top (8,2) to the bottom (8,14), and z closes it down the middle.
            builder.AddMarkupContent(11,
               "<circle cx=\"8\" cy=\"8\" r=\"6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"></circle>\n"
               + "            <path d=\"M8 2a6 6 0 0 1 0 12z\" fill=\"currentColor\"></path>");
         }
         builder.CloseElement();
      }
   }
}
