/*
 * Renders the editing panel for one storyboard location. It shows chips that select either the
 * main image or one of the location's views, then a reference-image sheet and prompt area for the
 * selection, name and notes fields, and, on the main only, lighting, mood and tint fields,
 * followed by removal buttons with confirmation dialogs. The selection is held locally in
 * _selectedViewID: it is seeded from CurrentViewID only when the parent changes that value, and
 * every local change is reported back through CurrentViewIDChanged. Adding, removing or replacing
 * views, removing the location, and picking or clearing images are all handed to the parent
 * through callbacks, while text edits are written straight into Location and passed to the
 * inherited Edited, Blur, OnChanged and OnCommitNow handlers. Each removal works in two steps: an
 * Ask method counts the affected keyframes and opens a dialog, and the matching Confirm method
 * awaits the parent callback and then closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Locations;

public class LocationPanel : BlurCommitEditor
{
    /// <summary>
    /// Shown by the main sheet; the view sheet gets ViewDropHint instead.
    /// </summary>
    const string DropHint = "Drop an image tile here, pick one, or use a tile's menu: Use as location image.";
    const string ViewDropHint = "Drop an image tile here, pick one, or use a tile's menu: Use as view image.";

    /// <summary>
    /// Used only by OnAfterRenderAsync, to move focus through the "focusElement" script call once
    /// the element it names has been rendered.
    /// </summary>
    [Inject]
    VideoProducerScript Script { get; set; }

    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; }

    [Parameter, EditorRequired]
    public VideoProducerContext.Core.Domain.Storyboards.Model.Location Location { get; set; }

    [Parameter, EditorRequired]
    public VideoProducerContext.Core.Domain.Storyboards.Model.BasePrompt BasePrompt { get; set; }

    /// <summary>
    /// Passed as the main sheet's Image. View sheets do not use it; they look up their image in
    /// MediaByID through ImageFor.
    /// </summary>
    [Parameter]
    public MediaItem ReferenceImage { get; set; }

    /// <summary>
    /// Null means the Main is selected. OnParametersSet copies this into the local selection only
    /// when it differs from the last value seen, so an unchanged value never overrides a local
    /// click.
    /// </summary>
    [Parameter]
    public System.Guid? CurrentViewID { get; set; }

    [Parameter]
    public EventCallback<System.Guid?> CurrentViewIDChanged { get; set; }

    [Parameter]
    public EventCallback OnRemove { get; set; }

    [Parameter]
    public EventCallback OnPickReference { get; set; }

    [Parameter]
    public EventCallback OnClearReference { get; set; }

    /// <summary>
    /// A Func rather than an EventCallback because AddView needs the new view's id back. A null
    /// result means no view was made, and AddView then leaves the selection as it is.
    /// </summary>
    [Parameter]
    public Func<string, Task<System.Guid?>> OnAddView { get; set; }

    [Parameter]
    public EventCallback<System.Guid> OnRemoveView { get; set; }

    [Parameter]
    public EventCallback<System.Guid> OnReplaceMain { get; set; }

    [Parameter]
    public EventCallback<System.Guid> OnPickViewImage { get; set; }

    [Parameter]
    public EventCallback<System.Guid> OnClearViewImage { get; set; }

    [Parameter]
    public EventCallback<string> OnReveal { get; set; }

    [Parameter]
    public EventCallback OnGoToBasePrompt { get; set; }

    /// <summary>
    /// Defaults to an empty dictionary, so ImageFor simply returns null when the parent supplies no
    /// media.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<System.Guid, MediaItem> MediaByID { get; set; } = new Dictionary<System.Guid, MediaItem>();

    /// <summary>
    /// Every element id in the panel starts with this prefix. The "N" format gives 32 hex digits
    /// with no hyphens, as in "loc-&lt;32 hex&gt;-name", so two panels on one page never share ids.
    /// </summary>
    string Prefix
      => "loc-" + Location._id.ToString("N") + "-";

    /// <summary>
    /// The per-view counterpart of Prefix. Chips, remove buttons, radio inputs and prompt areas all
    /// build their ids from it.
    /// </summary>
    static string ViewPrefix(VideoProducerContext.Core.Domain.Storyboards.Model.LocationView view)
      => "locview-" + view._id.ToString("N") + "-";

    /// <summary>
    /// Shared by both look fields as their hint id, and used as the id of the paragraph that
    /// explains them.
    /// </summary>
    string LookHintID => Prefix + "look-hint";
    string TintHintID => Prefix + "tint-hint";

    string DisplayName
      => LocationNames.Of(Location);

    /// <summary>
    /// Passed to the backdrop prompt area as its TextHint. It quotes the location's current display
    /// name, so it changes with the Name field.
    /// </summary>
    string PromptHint
      => "Starts with “A backdrop: " + DisplayName + ". Empty, nobody in it.” and ends"
       + " with this place's lighting and mood. Add what the place looks like; the"
       + " people come from each shot.";

    /// <summary>
    /// Recomputed from BasePrompt on every access. Its Lighting and Mood are shown beside the
    /// location's own values as the Resolved value each look field falls back to.
    /// </summary>
    VideoProducerContext.Core.Domain.Storyboards.Logic.KeyframeLook Inherited
      => VideoProducerContext.Core.Domain.Storyboards.Logic.KeyframeLook.InheritedByLocation(BasePrompt);

    public LocationPanel()
      : base()
    {
    }

    /// <summary>
    /// Bound to the new-view input. AddView clears it as soon as the trimmed name is non-empty and
    /// a callback exists, before awaiting the parent, so the box is empty even when the parent
    /// creates nothing.
    /// </summary>
    string _newView = "";

    /// <summary>
    /// The view on screen, or null for the Main.
    /// </summary>
    VideoProducerContext.Core.Domain.Storyboards.Model.LocationView SelectedView
    {
      get
      {
        // The view is looked up by id on every read. If the parent has removed the selected view,
        // this returns null and the panel shows the Main, even while _selectedViewID still holds
        // the old id.
        if (_selectedViewID is not System.Guid id)
          return null;
        return Location.Views.FirstOrDefault((VideoProducerContext.Core.Domain.Storyboards.Model.LocationView view) => view._id == id);
      }
    }

    string RemoveLocationLabel
    {
      get
      {
        // Sets the confirm button's wording, for example 0 views gives "Remove location" and 3
        // gives "Remove location and 3 views".
        var count = Location.Views.Count;
        return count switch
        {
          0 => "Remove location",
          1 => "Remove location and 1 view",
          _ => $"Remove location and {count} views",
        };
      }
    }

    string ShotsSetHereLine
    {
      get
      {
        // Reads the count that AskRemove stored just before the dialog opened, so it does not
        // change while the dialog is showing.
        return _shotsSetHere switch
        {
          0 => "No shot is set here.",
          1 => "1 shot is set here and loses its location.",
          var count => $"{count} shots are set here and lose their location.",
        };
      }
    }

    string ShotsUsingViewSentence
    {
      get
      {
        // Has no zero case because the view dialog adds this sentence only when _shotsUsingView is
        // above zero.
        return _shotsUsingView switch
        {
          1 => "1 shot that used it goes back to the main image.",
          var count => $"{count} shots that used it go back to the main image.",
        };
      }
    }

    /// <summary>
    /// The view chosen in the replacement radio list. If _replacementViewID matches no view, it
    /// falls back to the first view. It is null only when the location has no views, and then the
    /// replace dialog is not rendered.
    /// </summary>
    VideoProducerContext.Core.Domain.Storyboards.Model.LocationView Replacement
      => Location.Views.FirstOrDefault((VideoProducerContext.Core.Domain.Storyboards.Model.LocationView view) =>
           view._id == _replacementViewID) ?? Location.Views.FirstOrDefault();

    string ShotsOnMainLine(VideoProducerContext.Core.Domain.Storyboards.Model.LocationView replacement)
    {
      // A replacement without a picture takes precedence over the shot count: the dialog says the
      // main will have no picture, whatever _shotsOnMain is.
      if (replacement.MediaItemID is null)
        return LocationNames.ViewOf(replacement) + " has no picture yet, so the main will have none.";
      return _shotsOnMain switch
      {
        0 => "No shot uses the main image now.",
        1 => "1 shot uses the main image and will now use " + LocationNames.ViewOf(replacement) + "'s picture.",
        var count => $"{count} shots use the main image and will now use {LocationNames.ViewOf(replacement)}'s picture.",
      };
    }

    /// <summary>
    /// Creates and stores an empty tint on the first colour edit only. Rendering reads
    /// Location.Tint with ?. so a location without a tint is never given one just by being
    /// displayed.
    /// </summary>
    VideoProducerContext.Core.Domain.Storyboards.Model.LocationTint TintOf()
    {
      return Location.Tint ??= new VideoProducerContext.Core.Domain.Storyboards.Model.LocationTint();
    }

    /// <summary>
    /// Returns null for a null id and for an id missing from MediaByID, so a view whose media is
    /// not loaded shows no image rather than failing.
    /// </summary>
    MediaItem ImageFor(System.Guid? id)
      => id is System.Guid mediaID && MediaByID.TryGetValue(mediaID, out var media) ? media : null;

    /// <summary>
    /// Builds the prompt area for one view. Its OnGoToMain goes through GoToMain, which both
    /// selects the Main and queues focus on the Main chip.
    /// </summary>
    RenderFragment PromptAreaFor(VideoProducerContext.Core.Domain.Storyboards.Model.LocationView view)
      => builder =>
         {
           builder.OpenComponent<LocationViewPromptArea>(0);
           builder.AddComponentParameter(1, "Storyboard", Storyboard);
           builder.AddComponentParameter(2, "Location", Location);
           builder.AddComponentParameter(3, "View", view);
           builder.AddComponentParameter(4, "IDPrefix", ViewPrefix(view));
           builder.AddComponentParameter(5, "Subject", LocationNames.View(Location, view));
           builder.AddComponentParameter(6, "MediaByID", MediaByID);
           builder.AddComponentParameter(7, "OnReveal", OnReveal);
           builder.AddComponentParameter(8, "OnGoToMain", EventCallback.Factory.Create(this, () => GoToMain()));
           builder.AddComponentParameter(9, "OnGoToBasePrompt", OnGoToBasePrompt);
           builder.AddComponentParameter(10, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
           builder.AddComponentParameter(11, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
           builder.CloseComponent();
         };

    /// <summary>
    /// The Main's counterpart of PromptAreaFor. It uses the location prefix and display name and
    /// adds PromptHint, and it has no way back to the Main because it is already there.
    /// </summary>
    RenderFragment BackdropArea
      => builder =>
         {
           builder.OpenComponent<LocationBackdropPromptArea>(0);
           builder.AddComponentParameter(1, "Storyboard", Storyboard);
           builder.AddComponentParameter(2, "Location", Location);
           builder.AddComponentParameter(3, "IDPrefix", Prefix);
           builder.AddComponentParameter(4, "Subject", DisplayName);
           builder.AddComponentParameter(5, "TextHint", PromptHint);
           builder.AddComponentParameter(6, "MediaByID", MediaByID);
           builder.AddComponentParameter(7, "OnReveal", OnReveal);
           builder.AddComponentParameter(8, "OnGoToBasePrompt", OnGoToBasePrompt);
           builder.AddComponentParameter(9, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
           builder.AddComponentParameter(10, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
           builder.CloseComponent();
         };

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff by position. Numbers
    /// repeated inside the loops are told apart by SetKey on each view id.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "vp-record-body");

      // Chips for the main image and each view, with the form that adds a view.
      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "vp-sheet-chips");
      builder.OpenElement(4, "div");
      builder.AddAttribute(5, "class", "vp-chip-bar");
      builder.AddAttribute(6, "role", "group");
      builder.AddAttribute(7, "aria-label", "Views for " + DisplayName);

      // The Main chip also carries the location's drag zone, the same one as the main sheet, so an
      // image can be dropped on the chip without opening the sheet.
      builder.OpenElement(8, "button");
      builder.AddAttribute(9, "type", "button");
      builder.AddAttribute(10, "id", Prefix + "view-main");
      builder.AddAttribute(11, "class", "vp-chip");
      builder.AddAttribute(12, "aria-pressed", SelectedView is null ? "true" : "false");
      builder.AddAttribute(13, "data-drag-zone", DragZones.Location(Location._id));
      builder.AddAttribute(14, "data-axis", "none");
      builder.AddAttribute(15, "data-drag-accepts", "media");
      builder.AddAttribute(16, "data-drag-refusal", "Reference images must be images");
      builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectView(null)));
      builder.AddContent(18, "Main");
      builder.CloseElement();

      // Each chip is keyed by its view id, so adding or removing a view keeps the other chips'
      // elements and their focus.
      foreach (var view in Location.Views)
      {
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "id", ViewPrefix(view) + "chip");
        builder.AddAttribute(22, "class", "vp-chip");
        builder.AddAttribute(23, "aria-pressed", view._id == SelectedView?._id ? "true" : "false");
        builder.AddAttribute(24, "data-drag-zone", DragZones.LocationView(view._id));
        builder.AddAttribute(25, "data-axis", "none");
        builder.AddAttribute(26, "data-drag-accepts", "media");
        builder.AddAttribute(27, "data-drag-refusal", "Reference images must be images");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectView(view._id)));
        builder.SetKey(view._id);
        builder.AddContent(29, LocationNames.ViewOf(view));
        builder.CloseElement();
      }
      builder.CloseElement();

      builder.AddMarkupContent(30, "\n");
      builder.OpenElement(31, "form");
      builder.AddAttribute(32, "class", "vp-variant-add");
      // Pressing Enter in the input or clicking Add view both submit here and run AddView.
      builder.AddAttribute(33, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddView));
      builder.OpenElement(34, "label");
      builder.AddAttribute(35, "for", Prefix + "new-view");
      builder.AddAttribute(36, "class", "vp-visually-hidden");
      builder.AddContent(37, "New view name");
      builder.CloseElement();
      builder.AddMarkupContent(38, "\n");
      builder.OpenElement(39, "input");
      builder.AddAttribute(40, "id", Prefix + "new-view");
      builder.AddAttribute(41, "class", "vp-input");
      builder.AddAttribute(42, "type", "text");
      builder.AddAttribute(43, "placeholder", "View, such as Night, scene A");
      builder.AddAttribute(44, "autocomplete", "off");
      builder.AddAttribute(45, "value", BindConverter.FormatValue(_newView));
      // Updates _newView on every keystroke, so a submit always reads the text as typed.
      builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => _newView = value, _newView));
      // Tells the renderer that the oninput handler keeps "value" up to date, so a re-render does
      // not overwrite what the user is typing.
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.AddMarkupContent(47, "\n");
      builder.AddMarkupContent(48, "<button type=\"submit\" class=\"vp-btn vp-btn-tiny\">Add view</button>");
      builder.CloseElement();
      builder.CloseElement();

      // The sheet for the selected view, or for the main image with its look.
      if (SelectedView is { } selected)
      {
        builder.OpenComponent<RecordSheet>(49);
        builder.AddComponentParameter(50, "IDPrefix", ViewPrefix(selected));
        builder.AddComponentParameter(51, "Label", "Reference image for " + LocationNames.ViewOf(selected));
        builder.AddComponentParameter(52, "DragZone", DragZones.LocationView(selected._id));
        builder.AddComponentParameter(53, "ReferenceID", selected.MediaItemID);
        builder.AddComponentParameter(54, "Image", ImageFor(selected.MediaItemID));
        builder.AddComponentParameter(55, "PromptLabel", "Prompt");
        builder.AddComponentParameter(56, "PromptArea", PromptAreaFor(selected));
        builder.AddComponentParameter(57, "DropHint", ViewDropHint);
        builder.AddComponentParameter(58, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
        builder.AddComponentParameter(59, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
        builder.AddComponentParameter(60, "TakeTarget", new TakeTarget(TakeTargetKind.LocationView, selected._id));
        builder.AddComponentParameter(61, "TakesSubject", LocationNames.View(Location, selected));
        // The lambda captures this render's selected view, so Pick and Clear always act on the
        // view whose sheet was clicked.
        builder.AddComponentParameter(62, "OnPick", EventCallback.Factory.Create(this, () => OnPickViewImage.InvokeAsync(selected._id)));
        builder.AddComponentParameter(63, "OnClear", EventCallback.Factory.Create(this, () => OnClearViewImage.InvokeAsync(selected._id)));
        builder.SetKey(selected._id);
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\n");
        builder.OpenComponent<LocationViewFields>(65);
        builder.AddComponentParameter(66, "Storyboard", Storyboard);
        builder.AddComponentParameter(67, "Location", Location);
        builder.AddComponentParameter(68, "View", selected);
        builder.AddComponentParameter(69, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
        builder.AddComponentParameter(70, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
        builder.CloseComponent();
      }
      else
      {
        // The main sheet targets the location itself: its drag zone, its ReferenceMediaItemID, the
        // ReferenceImage parameter, and the parent's reference pick and clear callbacks.
        builder.OpenComponent<RecordSheet>(71);
        builder.AddComponentParameter(72, "IDPrefix", Prefix);
        builder.AddComponentParameter(73, "Label", "Reference image for " + DisplayName);
        builder.AddComponentParameter(74, "DragZone", DragZones.Location(Location._id));
        builder.AddComponentParameter(75, "ReferenceID", Location.ReferenceMediaItemID);
        builder.AddComponentParameter(76, "Image", ReferenceImage);
        builder.AddComponentParameter(77, "PromptLabel", "Backdrop prompt");
        builder.AddComponentParameter(78, "PromptArea", BackdropArea);
        builder.AddComponentParameter(79, "DropHint", DropHint);
        builder.AddComponentParameter(80, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
        builder.AddComponentParameter(81, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
        builder.AddComponentParameter(82, "TakeTarget", new TakeTarget(TakeTargetKind.Location, Location._id));
        builder.AddComponentParameter(83, "TakesSubject", DisplayName);
        builder.AddComponentParameter(84, "OnPick", OnPickReference);
        builder.AddComponentParameter(85, "OnClear", OnClearReference);
        builder.CloseComponent();
        builder.AddMarkupContent(86, "\n");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "vp-field-row");
        // Each look field edits the location's own value and shows the inherited value as
        // Resolved. Typing goes through LightingTyped or MoodTyped, which also rewrite the
        // backdrop prompt.
        builder.OpenComponent<LookField>(89);
        builder.AddComponentParameter(90, "ID", Prefix + "lighting");
        builder.AddComponentParameter(91, "Label", "Lighting");
        builder.AddComponentParameter(92, "Value", Location.Lighting);
        builder.AddComponentParameter(93, "Resolved", Inherited.Lighting);
        builder.AddComponentParameter(94, "HintID", LookHintID);
        builder.AddComponentParameter(95, "ValueChanged", EventCallback.Factory.Create<string>(this, LightingTyped));
        builder.AddComponentParameter(96, "OnBlur", EventCallback.Factory.Create(this, Blur));
        builder.CloseComponent();
        builder.AddMarkupContent(97, "\n");
        builder.OpenComponent<LookField>(98);
        builder.AddComponentParameter(99, "ID", Prefix + "mood");
        builder.AddComponentParameter(100, "Label", "Mood");
        builder.AddComponentParameter(101, "Value", Location.Mood);
        builder.AddComponentParameter(102, "Resolved", Inherited.Mood);
        builder.AddComponentParameter(103, "HintID", LookHintID);
        builder.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<string>(this, MoodTyped));
        builder.AddComponentParameter(105, "OnBlur", EventCallback.Factory.Create(this, Blur));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n");
        builder.OpenElement(107, "p");
        builder.AddAttribute(108, "id", LookHintID);
        builder.AddAttribute(109, "class", "vp-hint");
        builder.AddContent(110, "The default for every shot at this place. A shot can override either one.");
        builder.CloseElement();
      }

      builder.OpenElement(111, "div");
      builder.AddAttribute(112, "class", "vp-field");
      builder.OpenElement(113, "label");
      builder.AddAttribute(114, "for", Prefix + "name");
      // The label reads "Location name" while a view is shown, because this field always edits the
      // location, never the view.
      builder.AddContent(115, SelectedView is null ? "Name" : "Location name");
      builder.CloseElement();
      builder.AddMarkupContent(116, "\n");
      builder.OpenElement(117, "input");
      builder.AddAttribute(118, "id", Prefix + "name");
      builder.AddAttribute(119, "class", "vp-input");
      builder.AddAttribute(120, "type", "text");
      builder.AddAttribute(121, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
      builder.AddAttribute(122, "value", BindConverter.FormatValue(Location.Name));
      // Writes into Location.Name on each keystroke and then calls Edited. DisplayName reads the
      // name, so chip labels, the hint and dialog titles follow on the next render.
      builder.AddAttribute(123, "oninput", EventCallback.Factory.CreateBinder(this, value =>
      {
        Location.Name = value;
        return Edited();
      }, Location.Name));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(124, "\n");

      builder.OpenElement(125, "div");
      builder.AddAttribute(126, "class", "vp-field");
      builder.OpenElement(127, "label");
      builder.AddAttribute(128, "for", Prefix + "notes");
      builder.AddContent(129, "Notes");
      builder.CloseElement();
      builder.AddMarkupContent(130, "\n");
      builder.OpenElement(131, "textarea");
      builder.AddAttribute(132, "id", Prefix + "notes");
      builder.AddAttribute(133, "class", "vp-input vp-textarea");
      builder.AddAttribute(134, "rows", "2");
      builder.AddAttribute(135, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
      builder.AddAttribute(136, "value", BindConverter.FormatValue(Location.Notes));
      // Same pattern as the name field. Notes also belong to the location and appear whatever is
      // selected.
      builder.AddAttribute(137, "oninput", EventCallback.Factory.CreateBinder(this, value =>
      {
        Location.Notes = value;
        return Edited();
      }, Location.Notes));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.CloseElement();

      // The tint belongs to the location, so it is only offered on the main.
      if (SelectedView is null)
      {
        builder.OpenElement(138, "div");
        builder.OpenComponent<RecordToggle>(139);
        builder.AddComponentParameter(140, "IDPrefix", Prefix + "more");
        builder.AddComponentParameter(141, "Text", "More");
        builder.AddComponentParameter(142, "IsOpen", _isMoreOpen);
        // _isMoreOpen is kept by this component only, so it survives switching to a view and back
        // but is not saved with the location.
        builder.AddComponentParameter(143, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _isMoreOpen = value));
        builder.CloseComponent();
        builder.CloseElement();

        if (_isMoreOpen)
        {
          builder.OpenElement(144, "div");
          builder.AddAttribute(145, "id", Prefix + "more-body");
          builder.AddAttribute(146, "class", "vp-record-more");
          builder.OpenElement(147, "div");
          builder.AddAttribute(148, "class", "vp-field-row");
          builder.OpenComponent<ColourField>(149);
          builder.AddComponentParameter(150, "ID", Prefix + "tint-line");
          builder.AddComponentParameter(151, "Label", "Line colour");
          // A missing tint shows as blank fields. TintOf is called only from the change handlers
          // below.
          builder.AddComponentParameter(152, "Value", Location.Tint?.LineColour ?? "");
          builder.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<string>(this, colour => TintOf().LineColour = colour));
          builder.AddComponentParameter(154, "HintID", TintHintID);
          builder.AddComponentParameter(155, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
          builder.AddComponentParameter(156, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
          builder.CloseComponent();
          builder.AddMarkupContent(157, "\n");
          builder.OpenComponent<ColourField>(158);
          builder.AddComponentParameter(159, "ID", Prefix + "tint-background");
          builder.AddComponentParameter(160, "Label", "Background colour");
          builder.AddComponentParameter(161, "Value", Location.Tint?.BackgroundColour ?? "");
          builder.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<string>(this, colour => TintOf().BackgroundColour = colour));
          builder.AddComponentParameter(163, "HintID", TintHintID);
          builder.AddComponentParameter(164, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
          builder.AddComponentParameter(165, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
          builder.CloseComponent();
          builder.CloseElement();
          builder.AddMarkupContent(166, "\n");
          builder.OpenElement(167, "p");
          builder.AddAttribute(168, "id", TintHintID);
          builder.AddAttribute(169, "class", "vp-hint");
          // The hint paragraph's id is TintHintID, so both colour fields point to this text
          // through their HintID.
          builder.AddContent(170, "Tints the backdrop, each view and every shot set here. Both colours are needed; with one blank nothing is sent.");
          builder.CloseElement();
          builder.CloseElement();
        }
      }

      builder.OpenElement(171, "div");
      builder.AddAttribute(172, "class", "vp-record-actions");
      // The first button removes whatever is selected: a view goes through AskRemoveView, and the
      // Main goes through AskRemoveMain, which needs another view to promote.
      if (SelectedView is { } openView)
      {
        builder.OpenElement(173, "button");
        builder.AddAttribute(174, "type", "button");
        builder.AddAttribute(175, "id", ViewPrefix(openView) + "remove");
        builder.AddAttribute(176, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRemoveView(openView)));
        builder.AddContent(178, "Remove view ");
        builder.AddContent(179, LocationNames.ViewOf(openView));
        builder.CloseElement();
      }
      else
      {
        builder.OpenElement(180, "button");
        builder.AddAttribute(181, "type", "button");
        builder.AddAttribute(182, "id", Prefix + "main-remove");
        builder.AddAttribute(183, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
        builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskRemoveMain));
        builder.AddContent(185, "Remove view Main");
        builder.CloseElement();
      }
      // Removing the whole location is offered whatever is selected. Its id is also the
      // ReturnFocusID of the location removal dialog.
      builder.OpenElement(186, "button");
      builder.AddAttribute(187, "type", "button");
      builder.AddAttribute(188, "id", Prefix + "remove");
      builder.AddAttribute(189, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
      builder.AddAttribute(190, "aria-label", "Remove location " + DisplayName);
      builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskRemove));
      builder.AddContent(192, "Remove location");
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(193, "\n");

      // Static help text, passed as the ChildContent of RecordHelp.
      RenderFragment help = content =>
      {
        content.AddMarkupContent(0,
          "<p class=\"vp-hint\">One prompt, one generation, one image of the place with nobody in it. People come from the shot, with the character sheets attached; a person in the backdrop would be a second, different person in every shot.</p>\n"
          + "<p class=\"vp-hint\">Say what the place looks like, what is in it, and where the camera stands. Shots that look in from the same side share one backdrop, so pick the view the storyboard needs most.</p>\n"
          + "<p class=\"vp-hint\">Every shot here inherits the place's lighting and mood; a shot's own value replaces it for that shot only. Blank means \"use the base prompt\", never \"no lighting\".</p>\n"
          + "<p class=\"vp-hint\">A view is the same place drawn differently, such as at night. Add one for a change the shot's lighting cannot make, like different line colours; it is drawn from the main image.</p>\n"
          + "<p class=\"vp-hint\">A place that no shot is set in does not need a sheet.</p>");
      };
      builder.OpenComponent<RecordHelp>(194);
      builder.AddComponentParameter(195, "Title", "How a location sheet is made");
      builder.AddComponentParameter(196, "IDPrefix", Prefix + "help");
      builder.AddComponentParameter(197, "ChildContent", help);
      builder.CloseComponent();
      builder.CloseElement();

      // Open between AskRemove and either ConfirmRemove or Cancel. It lists every view that goes
      // with the location and shows the count stored in _shotsSetHere.
      if (_isRemoveOpen)
      {
        RenderFragment message = content =>
        {
          if (Location.Views.Count == 0)
          {
            content.OpenElement(0, "p");
            content.AddAttribute(1, "id", Prefix + "remove-views-line");
            content.AddContent(2, "This location has no views.");
            content.CloseElement();
          }
          else
          {
            content.OpenElement(3, "p");
            content.AddAttribute(4, "id", Prefix + "remove-views-line");
            content.AddContent(5, "Its views go with it:");
            content.CloseElement();
            content.AddMarkupContent(6, "\n");
            content.OpenElement(7, "ul");
            content.AddAttribute(8, "id", Prefix + "remove-views");
            content.AddAttribute(9, "class", "vp-modal-list");
            foreach (var view in Location.Views)
            {
              content.OpenElement(10, "li");
              content.AddAttribute(11, "data-view-id", view._id);
              content.SetKey(view._id);
              content.AddContent(12, LocationNames.ViewOf(view));
              content.CloseElement();
            }
            content.CloseElement();
          }
          content.OpenElement(13, "p");
          content.AddAttribute(14, "id", Prefix + "remove-shots");
          // The count is also set as an attribute on the element, so it can be read without
          // parsing the sentence.
          content.AddAttribute(15, "data-shot-count", _shotsSetHere);
          content.AddContent(16, ShotsSetHereLine);
          content.CloseElement();
          content.AddMarkupContent(17, "\n");
          content.AddMarkupContent(18, "<p>The backdrop prompt and every view prompt are removed from this storyboard. Images in the folder are untouched.</p>");
        };
        builder.OpenComponent<ConfirmDialog>(198);
        builder.AddComponentParameter(199, "Title", "Remove " + DisplayName + "?");
        builder.AddComponentParameter(200, "ConfirmLabel", RemoveLocationLabel);
        builder.AddComponentParameter(201, "IsDestructive", true);
        builder.AddComponentParameter(202, "ReturnFocusID", Prefix + "remove");
        builder.AddComponentParameter(203, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
        builder.AddComponentParameter(204, "OnCancel", EventCallback.Factory.Create(this, () => _isRemoveOpen = false));
        builder.AddComponentParameter(205, "Message", message);
        builder.CloseComponent();
      }

      // Open while _viewToRemove is set. The captured view is the one AskRemoveView received, so
      // the title and confirm still name it even if the selection changes.
      if (_viewToRemove is { } viewToRemove)
      {
        RenderFragment message = content =>
        {
          content.AddContent(0, "Its prompt is removed from this location.");
          // Adds the shot sentence only when at least one keyframe used the view, because
          // ShotsUsingViewSentence has no zero wording.
          content.AddContent(1, _shotsUsingView > 0 ? " " + ShotsUsingViewSentence : "");
          content.AddContent(2, " The image file stays in the folder.");
        };
        builder.OpenComponent<ConfirmDialog>(206);
        builder.AddComponentParameter(207, "Title", "Remove " + LocationNames.ViewOf(viewToRemove) + "?");
        builder.AddComponentParameter(208, "ConfirmLabel", "Remove view");
        builder.AddComponentParameter(209, "IsDestructive", true);
        builder.AddComponentParameter(210, "ReturnFocusID", ViewPrefix(viewToRemove) + "remove");
        // After confirmation, focus goes to the new-view input because the removed view's chip and
        // remove button no longer exist.
        builder.AddComponentParameter(211, "ConfirmedFocusID", Prefix + "new-view");
        builder.AddComponentParameter(212, "OnConfirm", EventCallback.Factory.Create(this, () => ConfirmRemoveView(viewToRemove._id)));
        builder.AddComponentParameter(213, "OnCancel", EventCallback.Factory.Create(this, () => _viewToRemove = null));
        builder.AddComponentParameter(214, "Message", message);
        builder.CloseComponent();
      }

      // Opened by AskRemoveMain when the location has no views. Closing it by either OK or OnClose
      // only resets the flag and changes nothing.
      if (_isOnlyViewOpen)
      {
        RenderFragment body = content =>
        {
          content.OpenElement(0, "p");
          content.AddAttribute(1, "id", Prefix + "only-view");
          content.AddContent(2, "Add another view first, so it can become the main, or remove the location.");
          content.CloseElement();
        };
        RenderFragment footer = content =>
        {
          content.OpenElement(0, "button");
          content.AddAttribute(1, "type", "button");
          content.AddAttribute(2, "id", Prefix + "only-view-close");
          content.AddAttribute(3, "class", "vp-btn vp-btn-primary");
          content.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isOnlyViewOpen = false));
          content.AddContent(5, "OK");
          content.CloseElement();
        };
        builder.OpenComponent<ModalShell>(215);
        builder.AddComponentParameter(216, "Title", DisplayName + " has no other view");
        builder.AddComponentParameter(217, "OnClose", EventCallback.Factory.Create(this, () => _isOnlyViewOpen = false));
        builder.AddComponentParameter(218, "ChildContent", body);
        builder.AddComponentParameter(219, "Footer", footer);
        builder.CloseComponent();
      }

      // Needs a non-null Replacement as well as the flag, so if every view disappears while the
      // dialog is open it is simply not rendered.
      if (_isReplaceMainOpen && Replacement is { } replacement)
      {
        RenderFragment message = content =>
        {
          content.OpenElement(0, "fieldset");
          content.AddAttribute(1, "class", "vp-fieldset");
          content.AddMarkupContent(2, "<legend>Which view becomes the main?</legend>\n");
          content.OpenElement(3, "div");
          content.AddAttribute(4, "id", Prefix + "replacements");
          content.AddAttribute(5, "class", "vp-radio-list");
          foreach (var view in Location.Views)
          {
            content.OpenElement(6, "label");
            content.AddAttribute(7, "class", "vp-radio");
            content.SetKey(view._id);
            content.OpenElement(8, "input");
            content.AddAttribute(9, "type", "radio");
            content.AddAttribute(10, "id", ViewPrefix(view) + "replacement");
            content.AddAttribute(11, "name", Prefix + "replacement");
            content.AddAttribute(12, "value", view._id);
            // The checked state follows Replacement on each render. onchange only stores the
            // clicked id, and the next render moves the check and rewrites the shot line.
            content.AddAttribute(13, "checked", view._id == replacement._id);
            content.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _replacementViewID = view._id));
            content.CloseElement();
            content.AddContent(15, " ");
            content.AddContent(16, LocationNames.ViewOf(view));
            content.CloseElement();
          }
          content.CloseElement();
          content.CloseElement();
          content.AddMarkupContent(17, "\n");
          content.OpenElement(18, "p");
          content.AddAttribute(19, "id", Prefix + "replace-shots");
          content.AddAttribute(20, "data-shot-count", _shotsOnMain);
          // "none" or "kept" mirrors the branch ShotsOnMainLine takes for this replacement.
          content.AddAttribute(21, "data-replacement-picture", replacement.MediaItemID is null ? "none" : "kept");
          content.AddContent(22, ShotsOnMainLine(replacement));
          content.CloseElement();
          // The dropped-prompt notice appears only when the chosen view has a prompt that is not
          // blank.
          if (!string.IsNullOrWhiteSpace(replacement.Prompt))
          {
            content.OpenElement(23, "p");
            content.AddAttribute(24, "id", Prefix + "replace-prompt-dropped");
            content.AddContent(25, LocationNames.ViewOf(replacement));
            content.AddContent(26, "'s own prompt is dropped. The backdrop prompt stays with the main.");
            content.CloseElement();
          }
        };
        builder.OpenComponent<ConfirmDialog>(220);
        builder.AddComponentParameter(221, "Title", "Remove " + DisplayName + "'s main view?");
        builder.AddComponentParameter(222, "ConfirmLabel", "Remove main view");
        builder.AddComponentParameter(223, "IsDestructive", true);
        builder.AddComponentParameter(224, "ReturnFocusID", Prefix + "main-remove");
        builder.AddComponentParameter(225, "ConfirmedFocusID", Prefix + "view-main");
        // Passes the replacement id as shown in this render, so the confirm acts on the option the
        // user saw selected.
        builder.AddComponentParameter(226, "OnConfirm", EventCallback.Factory.Create(this, () => ConfirmReplaceMain(replacement._id)));
        builder.AddComponentParameter(227, "OnCancel", EventCallback.Factory.Create(this, () => _isReplaceMainOpen = false));
        builder.AddComponentParameter(228, "Message", message);
        builder.CloseComponent();
      }
    }

    /// <summary>
    /// Compares against the last value seen, not the current selection. For example, the parent
    /// passes A and the user clicks B: the parent is told B, and if it re-renders still passing A
    /// nothing changes; only a new value such as B or null resets the selection.
    /// </summary>
    protected override void OnParametersSet()
    {
      if (CurrentViewID == _seenCurrentViewID)
        return;
      _seenCurrentViewID = CurrentViewID;
      _selectedViewID = CurrentViewID;
    }

    /// <summary>
    /// Sets the local selection before notifying the parent, so the panel switches on this render
    /// even if the parent never echoes the value back.
    /// </summary>
    Task SelectView(System.Guid? viewID)
    {
      _selectedViewID = viewID;
      return CurrentViewIDChanged.InvokeAsync(viewID);
    }

    /// <summary>
    /// A blank or whitespace-only name, or a missing OnAddView, returns with the input untouched.
    /// Otherwise the input is cleared, the parent creates the view, and the new view is selected
    /// and its "what-changes" element queued for focus.
    /// </summary>
    async System.Threading.Tasks.Task AddView()
    {
      var name = _newView.Trim();
      if (name.Length == 0 || OnAddView == null)
        return;
      _newView = "";
      if (await OnAddView(name) is not System.Guid viewID)
        return;
      await SelectView(viewID);
      // First requires that the returned id is already in Location.Views when the callback
      // completes; the element id is built from that view's prefix.
      _focusAfterRender = ViewPrefix(Location.Views.First((VideoProducerContext.Core.Domain.Storyboards.Model.LocationView view) => view._id == viewID)) + "what-changes";
    }

    /// <summary>
    /// Called only from ConfirmRemoveView. The selection falls back to the Main only when the
    /// removed view was the one on screen, and the parent is told through SelectView.
    /// </summary>
    async System.Threading.Tasks.Task RemoveView(System.Guid viewID)
    {
      await OnRemoveView.InvokeAsync(viewID);
      if (_selectedViewID == viewID)
        await SelectView(null);
    }

    /// <summary>
    /// The focus target is the Main chip's id, which BuildRenderTree writes as Prefix +
    /// "view-main".
    /// </summary>
    async System.Threading.Tasks.Task GoToMain()
    {
      await SelectView(null);
      _focusAfterRender = Prefix + "view-main";
    }

    /// <summary>
    /// Keeps the previous lighting so LookChanged receives both the old and the new value, while
    /// the mood is passed unchanged.
    /// </summary>
    Task LightingTyped(string text)
    {
      var previousLighting = Location.Lighting;
      Location.Lighting = text;
      return LookChanged(previousLighting, Location.Mood);
    }

    /// <summary>
    /// Mirror of LightingTyped: the old mood and the current lighting are passed to LookChanged.
    /// </summary>
    Task MoodTyped(string text)
    {
      var previousMood = Location.Mood;
      Location.Mood = text;
      return LookChanged(Location.Lighting, previousMood);
    }

    /// <summary>
    /// Rebuilds BackdropPrompt through LocationPrompt.WithClosingLine from the current prompt, the
    /// name, and the previous and new lighting and mood, then reports the edit. Both typed handlers
    /// must assign the new value before calling this.
    /// </summary>
    Task LookChanged(string previousLighting, string previousMood)
    {
      Location.BackdropPrompt = VideoProducerContext.Core.Domain.Storyboards.Logic.LocationPrompt.WithClosingLine(
        Location.BackdropPrompt,
        Location.Name,
        previousLighting, previousMood,
        Location.Lighting, Location.Mood);
      return Edited();
    }

    /// <summary>
    /// Dialog state. Each dialog's flag or target is set together with its shot count by the
    /// matching Ask method, so the count is fixed while the dialog is open.
    /// </summary>
    bool _isRemoveOpen;
    int _shotsSetHere;
    VideoProducerContext.Core.Domain.Storyboards.Model.LocationView _viewToRemove;
    int _shotsUsingView;
    bool _isOnlyViewOpen;
    bool _isReplaceMainOpen;
    System.Guid? _replacementViewID;
    int _shotsOnMain;
    bool _isMoreOpen;
    System.Guid? _selectedViewID;
    System.Guid? _seenCurrentViewID;
    string _focusAfterRender;

    /// <summary>
    /// Counts keyframes whose LocationID equals this location; keyframes with no location are not
    /// counted. The dialog then opens with that number.
    /// </summary>
    void AskRemove()
    {
      _shotsSetHere = Storyboard.Keyframes.Count((keyframe) =>
        keyframe.LocationID is System.Guid id && id == Location._id);
      _isRemoveOpen = true;
    }

    /// <summary>
    /// The dialog closes only after the parent's callback completes. If the callback throws,
    /// _isRemoveOpen stays true.
    /// </summary>
    async Task ConfirmRemove()
    {
      await OnRemove.InvokeAsync();
      _isRemoveOpen = false;
    }

    /// <summary>
    /// Counts keyframes that point at this view through LocationViewID, then opens the view dialog
    /// by storing the view.
    /// </summary>
    void AskRemoveView(VideoProducerContext.Core.Domain.Storyboards.Model.LocationView view)
    {
      _shotsUsingView = Storyboard.Keyframes.Count((keyframe) =>
        keyframe.LocationViewID is System.Guid id && id == view._id);
      _viewToRemove = view;
    }

    /// <summary>
    /// RemoveView runs before the dialog target is cleared, so the selection fallback happens while
    /// the removed id is still known.
    /// </summary>
    async Task ConfirmRemoveView(System.Guid viewID)
    {
      await RemoveView(viewID);
      _viewToRemove = null;
    }

    /// <summary>
    /// With no views there is nothing to promote, so only the explanatory modal opens. Otherwise
    /// the shots on the main are counted and the first view is preselected as the replacement.
    /// </summary>
    void AskRemoveMain()
    {
      if (Location.Views.Count == 0)
      {
        _isOnlyViewOpen = true;
        return;
      }
      _shotsOnMain = VideoProducerContext.Core.Domain.Storyboards.Logic.LocationViews.ShotsOnMain(Storyboard, Location._id);
      _replacementViewID = Location.Views[0]._id;
      _isReplaceMainOpen = true;
    }

    /// <summary>
    /// After the parent replaces the main, the selection is set to the Main and the parent is told,
    /// then the dialog closes.
    /// </summary>
    async Task ConfirmReplaceMain(System.Guid replacementViewID)
    {
      await OnReplaceMain.InvokeAsync(replacementViewID);
      await SelectView(null);
      _isReplaceMainOpen = false;
    }

    /// <summary>
    /// Runs after each render, so an element named by AddView or GoToMain exists by now. The queue
    /// is cleared before the script call, so a render during the await does not focus it twice.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      if (_focusAfterRender is not string focusID)
        return;
      _focusAfterRender = null;
      await Script.Invoke("focusElement", focusID);
    }

}
