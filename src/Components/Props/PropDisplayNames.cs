using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.Data.Core;
using System;
using System.Linq;

namespace TELTATRO.VideoProducerContext.Blick.Components.Props
{
   /// <summary>
   /// The display names of props, of Prop states, and of a shot's prop tags,
   /// including the placeholders a tag falls back to when what it points at is gone,
   /// so every surface shows the same words.
   /// </summary>
   public static class PropDisplayNames
   {
      /// <summary>A tag that points at no prop any more.</summary>
      public const string MissingProp = "Missing prop";

      /// <summary>A tag whose prop still exists but whose Prop state was removed.</summary>
      public const string MissingState = "Missing state";

      /// <summary>The prop's name, with the empty-name fallback every surface shows
      /// (a prop with no name still needs something to click).</summary>
      public static string Of(Prop prop) =>
         string.IsNullOrWhiteSpace(prop.Name) ? "Unnamed prop" : prop.Name.Trim();

      /// <summary>A Prop state's name, with the empty-name fallback.</summary>
      public static string StateOf(PropState state) =>
         string.IsNullOrWhiteSpace(state.Name) ? "Unnamed state" : state.Name.Trim();

      /// <summary>The prop and the Prop state together, separated by an interpunct.</summary>
      public static string State(Prop prop, PropState state) => $"{Of(prop)} · {StateOf(state)}";

      /// <summary>
      /// A tag's chip label, resolving the tag against the storyboard's props and
      /// falling back to the placeholders above for a tag whose prop is gone or
      /// whose Prop state was removed.
      /// </summary>
      public static string Chip(Storyboard storyboard, KeyframeProp link)
      {
         // Should two props share an id, the first one names the chip.
         var prop = storyboard.Props.FirstOrDefault(prop => prop._id == link.PropID);
         // A missing prop wins over any state, so such a tag never reads Missing state.
         if (prop is null) return MissingProp;
         // A tag with no Prop state shows the prop's name alone.
         if (link.PropStateID is not { } stateID) return Of(prop);
         var state = prop.States.FirstOrDefault(state => state._id == stateID);
         // A removed state keeps the prop's name, as in "Chair · Missing state".
         return state is null ? $"{Of(prop)} · {MissingState}" : State(prop, state);
      }
   }

   /// <summary>
   /// The id prefixes used wherever a prop or Prop state is marked with an id
   /// rather than rendered as markup.
   /// </summary>
   public static class PropIDs
   {
      /// <summary>
      /// The prefix of every control id that belongs to a prop.
      /// </summary>
      public static string Prefix(Guid propID) => $"prop-{propID:N}-";

      /// <summary>
      /// The prefix of every control id that belongs to a Prop state. Its own
      /// qualifier keeps it from ever matching a prop's <see cref="Prefix"/>.
      /// </summary>
      public static string StatePrefix(Guid stateID) => $"propstate-{stateID:N}-";
   }
}
