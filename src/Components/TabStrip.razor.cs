using TELTATRO.VideoProducerContext.Blick.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components;

/// <summary>
/// The accessible row of page tabs.
/// Each tab is a button inside the one <c>role=tablist</c>, carrying
/// <c>aria-selected</c> and <c>aria-controls</c>, and it moves between tabs with the
/// arrow keys.
///
/// A tab whose <see cref="TabItem.Mark" /> says the tab has something to tell about
/// shows it at the start of the tab, and says so in words for a screen reader.
/// </summary>
public class TabStrip : ComponentBase
{
   /// <summary>
   /// The row's display name, announced to a screen reader.
   /// </summary>
   [Parameter, EditorRequired] public string Label { get; set; } = "";

   /// <summary>
   /// Tabs in left-to-right order.
   /// </summary>
   [Parameter, EditorRequired] public IReadOnlyList<TabItem> Tabs { get; set; } = Array.Empty<TabItem>();

   /// <summary>
   /// Key of the tab shown, bound to the caller.
   /// </summary>
   [Parameter, EditorRequired] public string SelectedKey { get; set; } = "";

   /// <summary>
   /// Raised only when a different tab is chosen. The strip never changes SelectedKey itself, so
   /// the selection moves only once the caller writes the new key back.
   /// </summary>
   [Parameter] public EventCallback<string> SelectedKeyChanged { get; set; }

   /// <summary>
   /// Markup prefix for the ids this row owns, "<c>{PanelIDPrefix}-tab-{Key}</c>" is the
   /// tab's, "<c>{PanelIDPrefix}-panel-{Key}</c>" is the panel's.
   /// </summary>
   [Parameter, EditorRequired] public string PanelIDPrefix { get; set; } = "";

   /// <summary>
   /// Extends the control's class set.
   /// </summary>
   [Parameter] public string? Class { get; set; }

   /// <summary>
   /// Shows each tab's own <see cref="TabItem.Mark" />. A close handler lays the tabs out
   /// the same way (see <see cref="IsMarkedStrip"/>).
   /// </summary>
   [Parameter] public bool ShowsMarks { get; set; }

   /// <summary>
   /// The noun in a tab's close button's label, "Close the {Noun} {Label}".
   /// </summary>
   [Parameter] public string CloseNoun { get; set; } = "tab";

   /// <summary>
   /// Scrolls the selected tab into view when the selection changes.
   /// </summary>
   [Parameter] public bool ScrollsSelectedIntoView { get; set; }

   /// <summary>
   /// Raised with the key of a tab whose close button is pressed, declaring this gives each
   /// closeable tab a close button.
   /// </summary>
   [Parameter] public EventCallback<string> OnClose { get; set; }

   [Inject] VideoProducerScript Script { get; set; } = null!;

   /// <summary>
   /// The strip itself, whose row keys have their default prevented.
   /// </summary>
   ElementReference _strip;

   /// <summary>
   /// The key of the tab the strip last scrolled into view, so the tab is scrolled to
   /// only when the tab given is replaced rather than on each re-render.
   /// </summary>
   string? _scrolledKey;

   protected override void BuildRenderTree(RenderTreeBuilder __builder)
   {
      __builder.OpenElement(0, "div");
      __builder.AddAttribute(1, "class", "vp-tab-strip" + (string.IsNullOrEmpty(Class) ? "" : " " + Class));
      __builder.AddAttribute(2, "role", "tablist");
      __builder.AddAttribute(3, "aria-label", Label);
      // _strip is set only after this render is applied, so it is first usable in
      // OnAfterRenderAsync, not here.
      __builder.AddElementReferenceCapture(4, __value => { _strip = __value; });
      // Keys become element ids and, in the marked layout, render keys, so every tab's key has to
      // be unique in the row.
      foreach(TabItem tab in Tabs) {
         // Only the selected tab gets tabindex 0 below. When SelectedKey matches no tab, no tab is
         // in the Tab order.
         bool selected = tab.Key == SelectedKey;

         if(IsMarkedStrip) {
            // A tab that can close cannot be a button inside a button, so the strip is
            // laid out as spans instead, each holding the selecting button and, when the
            // close handler exists, its own close button.
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "vp-tab-item");
            __builder.AddAttribute(7, "role", "presentation");
            // Keying the wrapper keeps each tab's elements, and focus, with the same tab when tabs
            // are closed or reordered. The plain layout has no key.
            __builder.SetKey(tab.Key);
            __builder.OpenElement(8, "button");
            __builder.AddAttribute(9, "type", "button");
            __builder.AddAttribute(10, "role", "tab");
            __builder.AddAttribute(11, "class", "vp-tab vp-tab-marked");
            __builder.AddAttribute(12, "id", TabID(tab.Key));
            __builder.AddAttribute(13, "aria-selected", selected ? "true" : "false");
            __builder.AddAttribute(14, "aria-controls", PanelID(tab.Key));
            __builder.AddAttribute(15, "title", tab.Label);
            // Failed and Stopped both write "failed" here and in the class below, so they share a
            // colour.
            __builder.AddAttribute(16, "data-tab-mark", MarkKey(tab.Mark));
            __builder.AddAttribute(17, "tabindex", selected ? 0 : -1);
            // The foreach variable is fresh on each pass, so each handler captures its own tab.
            __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(tab.Key)));
            __builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKeyDown(e, tab.Key)));
            __builder.OpenElement(20, "span");
            __builder.AddAttribute(21, "class", "vp-tab-mark vp-tab-mark-" + MarkKey(tab.Mark));
            __builder.AddAttribute(22, "aria-hidden", "true");
            // None writes no icon but still renders the empty mark span. Failed and Stopped share
            // the triangle.
            switch(tab.Mark) {
               case TabMark.Busy: __builder.AddMarkupContent(23, "<svg viewBox=\"0 0 10 10\" width=\"1em\" height=\"1em\" focusable=\"false\"><circle cx=\"5\" cy=\"5\" r=\"3.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"></circle></svg>"); break;
               case TabMark.Done: __builder.AddMarkupContent(24, "<svg viewBox=\"0 0 10 10\" width=\"1em\" height=\"1em\" focusable=\"false\"><circle cx=\"5\" cy=\"5\" r=\"4\" fill=\"currentColor\"></circle></svg>"); break;
               case TabMark.Failed:
               case TabMark.Stopped: __builder.AddMarkupContent(25, "<svg viewBox=\"0 0 10 10\" width=\"1em\" height=\"1em\" focusable=\"false\"><path fill=\"currentColor\" fill-rule=\"evenodd\" d=\"M5 0.5 9.8 9.5H0.2Z M4.4 3.4h1.2v3.4H4.4Z M4.4 7.5h1.2v1.1H4.4Z\"></path></svg>"); break;
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n                    ");
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "vp-tab-label");
            __builder.AddContent(29, tab.Label);
            __builder.CloseElement();

            // A coloured mark alone is not enough, so the state is in the accessible name too.
            string? word = MarkWord(tab.Mark);

            if(word != null) {
               __builder.OpenElement(30, "span");
               __builder.AddAttribute(31, "class", "vp-visually-hidden");
               __builder.AddContent(32, ", ");
               __builder.AddContent(33, word);
               __builder.CloseElement();
            }

            // The selecting button closes here, so the close button is its sibling and a click on
            // it never selects the tab.
            __builder.CloseElement();

            // A close button needs both a handler on the strip and a tab that allows closing.
            if(OnClose.HasDelegate && tab.CanClose) {
               // 12x12 svg

               __builder.OpenElement(34, "button");
               __builder.AddAttribute(35, "type", "button");
               __builder.AddAttribute(36, "class", "vp-tab-close");
               __builder.AddAttribute(37, "id", TabID(tab.Key) + "-close");
               __builder.AddAttribute(38, "aria-label", CloseName(tab));
               __builder.AddAttribute(39, "title", CloseName(tab));
               __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync(tab.Key)));
               __builder.AddMarkupContent(41, "<svg viewBox=\"0 0 12 12\" width=\"12\" height=\"12\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M3 3l6 6M9 3l-6 6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\"></path></svg>");
               __builder.CloseElement();
            }

            __builder.CloseElement();
         } else {
            __builder.OpenElement(42, "button");
            __builder.AddAttribute(43, "type", "button");
            __builder.AddAttribute(44, "role", "tab");
            // The marked layout never renders Detail, so a tab's Detail shows only when
            // IsMarkedStrip is false.
            __builder.AddAttribute(45, "class", "vp-tab" + (tab.Detail == null ? "" : " vp-tab-two-line"));
            __builder.AddAttribute(46, "id", TabID(tab.Key));
            __builder.AddAttribute(47, "aria-selected", selected ? "true" : "false");
            __builder.AddAttribute(48, "aria-controls", PanelID(tab.Key));
            __builder.AddAttribute(49, "title", tab.Label);
            __builder.AddAttribute(50, "tabindex", selected ? 0 : -1);
            __builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(tab.Key)));
            __builder.AddAttribute(52, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKeyDown(e, tab.Key)));

            if(tab.Detail == null) {
               __builder.AddContent(53, tab.Label);
            } else {
               __builder.OpenElement(54, "span");
               __builder.AddAttribute(55, "class", "vp-tab-name");
               __builder.AddContent(56, tab.Label);
               __builder.CloseElement();
               __builder.AddMarkupContent(57, "\n                    ");
               __builder.OpenElement(58, "span");
               __builder.AddAttribute(59, "class", "vp-tab-detail");
               __builder.AddContent(60, tab.Detail);
               __builder.CloseElement();
            }

            __builder.CloseElement();
         }
      }

      __builder.CloseElement();
   }

   /// <summary>
   /// A close handler alone switches to the marked layout, even with ShowsMarks off.
   /// </summary>
   bool IsMarkedStrip { get { return ShowsMarks || OnClose.HasDelegate; } }

   /// <summary>
   /// For example, prefix "edit" and key "a1" give "edit-tab-a1". Keys go into the id unchanged.
   /// </summary>
   string TabID(string key) => PanelIDPrefix + "-tab-" + key;

   string PanelID(string key) => PanelIDPrefix + "-panel-" + key;

   /// <summary>
   /// For example, "Close the tab Scene 2".
   /// </summary>
   string CloseName(TabItem tab) => "Close the " + CloseNoun + " " + tab.Label;

   /// <summary>
   /// A <see cref="TabMark"/> as the value written in the markup, its colour decided in
   /// the stylesheet.
   /// </summary>
   static string MarkKey(TabMark mark)
   {
      switch(mark) {
         case TabMark.Busy: return "busy";
         case TabMark.Done: return "done";
         case TabMark.Failed:
         case TabMark.Stopped: return "failed";
      }

      // None, and any value not listed above, writes "none".
      return "none";
   }

   /// <summary>
   /// A <see cref="TabMark"/> in words, spoken beside the tab's own label, <c>null</c> for
   /// <see cref="TabMark.None"/> rather than an empty string, so the markup leaves the span out.
   /// </summary>
   static string? MarkWord(TabMark mark)
   {
      switch(mark) {
         case TabMark.Busy: return "replying";
         case TabMark.Done: return "finished, not read";
         case TabMark.Failed: return "failed";
         case TabMark.Stopped: return "stopped";
      }

      return null;
   }

   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      // Runs once, after _strip has been captured. These are the keys OnKeyDown moves with; Delete
      // is left alone.
      if(firstRender) {
         // The keys the strip handles itself have their default prevented.
         await Script.Invoke("preventDefaultKeys", _strip, new[] { "Home", "End", "ArrowLeft", "ArrowRight" });
      }

      // A key that is not among the tabs has no element to scroll to, so it is skipped, and
      // _scrolledKey keeps its old value.
      if(!ScrollsSelectedIntoView || SelectedKey == _scrolledKey || Tabs.All(tab => tab.Key != SelectedKey))
         return;

      // Set before the call, so a re-render while it runs does not scroll again.
      _scrolledKey = SelectedKey;
      await Script.Invoke("scrollIntoViewByID", TabID(SelectedKey), "nearest");
   }

   /// <summary>
   /// A tab is selected, unless the one pressed or clicked is the one already shown.
   /// </summary>
   Task Select(string key)
   {
      return key == SelectedKey ? Task.CompletedTask : SelectedKeyChanged.InvokeAsync(key);
   }

   /// <summary>
   /// Delete pressed on a closeable tab asks for it to be closed, the arrows, Home and End
   /// select another tab.
   /// </summary>
   async Task OnKeyDown(KeyboardEventArgs e, string key)
   {
      // The empty check also keeps the modulo below from dividing by zero.
      if(Tabs.Count == 0 || e.AltKey)
         return;

      if(e.Key == "Delete") {
         if(OnClose.HasDelegate && Tabs.FirstOrDefault(tab => tab.Key == key) is { CanClose: true } tab)
            await OnClose.InvokeAsync(tab.Key);
         return;
      }

      // The arrows wrap around the row, Home and End go to its ends.

      int index = Tabs.ToList().FindIndex(tab => tab.Key == key);

      // With 3 tabs, ArrowLeft from index 0 gives (0 - 1 + 3) % 3 = 2, and ArrowRight from 2 gives
      // 0.
      int? target = e.Key switch
      {
         "ArrowRight" => (index + 1) % Tabs.Count,
         "ArrowLeft" => (index - 1 + Tabs.Count) % Tabs.Count,
         "Home" => 0,
         "End" => Tabs.Count - 1,
         _ => null
      };

      if(target is null)
         return;

      string targetKey = Tabs[target.Value].Key;

      // The arrow keys select, as a tablist with automatic activation does, rather than
      // moving focus alone.
      await Select(targetKey);
      // Focus follows the selection, so it lands on the tab that is about to get tabindex 0.
      await Script.Invoke("focusElement", TabID(targetKey));
   }
}
