using TELTATRO.VideoProducerContext.Blick.Components.Records;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.VideoProducerContext.Blick.Components.Characters;

/// <summary>
/// The storyboard's whole-cast list, on the shared record-tabs spine: one tab per
/// character, the add input creating characters in place. The open character draws
/// under the strip as its card. Every mutation goes through the storyboard's
/// existing change callback. The current character is storyboard UI state, passed
/// in as CurrentID with two-way binding.
/// </summary>
public class CharacterSheetList : ComponentBase
{
    private const string PanelIDPrefix = "vp-character";

    [Inject] private VideoProducerScript Script { get; set; } = default!;

    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = default!;

    [Parameter] public Guid? CurrentID { get; set; }

    [Parameter] public EventCallback<Guid?> CurrentIDChanged { get; set; }

    /// <summary>One tab per character, keyed by its id.</summary>
    private IReadOnlyList<TabItem> Tabs => Storyboard.CharacterSheets
        .Select(sheet => new TabItem(KeyOf(sheet._id), CharacterNames.Of(sheet)))
        .ToList();

    /// <summary>The open character, matched by `CurrentID`; null when that one's gone.</summary>
    private CharacterSheet? OpenSheet
    {
        get
        {
            // Returns a sheet only when Resolve picks an id from the characters present now, so a
            // stale CurrentID draws no card.
            if (CurrentCardTracker.Resolve(CurrentID,
                    Storyboard.CharacterSheets.Select(sheet => sheet._id)) is not { } id)
                return null;
            return Storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == id);
        }
    }

    /// <summary>Resolves a media item by id, or null while it's missing.</summary>
    private MediaItem? ImageFor(Guid? id) =>
        id is { } resolved && MediaByID.TryGetValue(resolved, out var item) ? item : null;

    /// <summary>
    /// The storyboard-wide media map is the only resolver for character references
    /// and variants, so it's supplied directly rather than inherited from the owner —
    /// a reference resource added here must draw at once, not after a reload.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } =
        new Dictionary<Guid, MediaItem>();

    /// <summary>The tab key for a character's id.</summary>
    private static string KeyOf(Guid id) => id.ToString("N");

    /// <summary>Opens the character whose tab was picked.</summary>
    private Task Select(string key) =>
        Guid.TryParseExact(key, "N", out var id) ? CurrentIDChanged.InvokeAsync(id) : Task.CompletedTask;

    /// <summary>Passed through to the open character's card as its change callback.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>Immediate persist as per the host policy.</summary>
    [Parameter] public EventCallback OnCommitNow { get; set; }

    /// <summary>
    /// The immediate, in-memory change to the storyboard's character list. The
    /// storyboard owner applies the transform to its own live storyboard object and
    /// then raises its change callback - a picked reference image or an added variant
    /// is never deferred behind an image download.
    /// </summary>
    [Parameter] public EventCallback<Action<Storyboard>> OnListChange { get; set; }

    /// <summary>Opens the image picker for a character's reference, variant or starter image.</summary>
    [Parameter] public EventCallback<ImageTarget> OnPickImage { get; set; }

    /// <summary>Passed through to the open character's card.</summary>
    [Parameter] public EventCallback<string> OnReveal { get; set; }

    /// <summary>Flips the storyboard back to the video's base prompts above the tabs.</summary>
    [Parameter] public EventCallback OnGoToBasePrompt { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the diff can match frames across renders; keep
        // each one constant when editing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-sheet-list");
        builder.OpenComponent<RecordTabs>(2);
        builder.AddComponentParameter(3, "Label", "Characters");
        builder.AddComponentParameter(4, "PanelIDPrefix", PanelIDPrefix);
        builder.AddComponentParameter(5, "Tabs", Tabs);
        // An empty key stands for no selection when CurrentID matches no character.
        builder.AddComponentParameter(6, "SelectedKey", OpenSheet is { } open ? KeyOf(open._id) : "");
        builder.AddComponentParameter(7, "SelectedKeyChanged", EventCallback.Factory.Create<string>(this, Select));
        builder.AddComponentParameter(8, "RecordNoun", "character");
        builder.AddComponentParameter(9, "AddPlaceholder", "Character name");
        builder.AddComponentParameter(10, "OnAdd", EventCallback.Factory.Create<string>(this, Add));
        builder.AddAttribute(11, "Empty", (RenderFragment)(empty =>
        {
            empty.OpenComponent<EmptyState>(12);
            empty.AddComponentParameter(13, "HeadingLevel", 3);
            empty.AddComponentParameter(14, "Title", "No characters yet");
            empty.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
                content.AddContent(16, "Name a character above and the three-panel prompt is built for you.")));
            empty.CloseComponent();
        }));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(panel =>
        {
            if (OpenSheet is not { } sheet) return;
            panel.OpenComponent<CharacterPanel>(18);
            panel.AddComponentParameter(19, "Storyboard", Storyboard);
            panel.AddComponentParameter(20, "Sheet", sheet);
            panel.AddComponentParameter(21, "ReferenceImage", ImageFor(sheet.ReferenceMediaItemID));
            panel.AddComponentParameter(22, "MediaByID", MediaByID);
            // Callbacks are rewrapped with this component as receiver, so after each one completes
            // this list re-renders as well.
            panel.AddComponentParameter(23, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            panel.AddComponentParameter(24, "OnCommitNow", EventCallback.Factory.Create(this, OnCommitNow));
            panel.AddComponentParameter(25, "OnRemove",
                EventCallback.Factory.Create(this, () => Remove(sheet._id)));
            panel.AddComponentParameter(26, "OnPickReference",
                EventCallback.Factory.Create(this, () =>
                    OnPickImage.InvokeAsync(new ImageTarget(DragDropKind.SetCharacterImage, sheet._id))));
            panel.AddComponentParameter(27, "OnClearReference",
                EventCallback.Factory.Create(this, () =>
                    OnListChange.InvokeAsync(storyboard => ClearReference(storyboard, sheet._id))));
            panel.AddComponentParameter(28, "OnAddVariant",
                EventCallback.Factory.Create<CharacterVariant>(this, variant => AddVariant(sheet._id, variant)));
            panel.AddComponentParameter(29, "OnRemoveVariant",
                EventCallback.Factory.Create<Guid>(this, variantID => RemoveVariant(sheet._id, variantID)));
            panel.AddComponentParameter(30, "OnPickVariantImage",
                EventCallback.Factory.Create<Guid>(this, variantID =>
                    OnPickImage.InvokeAsync(new ImageTarget(DragDropKind.SetVariantImage, variantID))));
            panel.AddComponentParameter(31, "OnClearVariantImage",
                EventCallback.Factory.Create<Guid>(this, variantID =>
                    OnListChange.InvokeAsync(storyboard => ClearVariantImage(storyboard, sheet._id, variantID))));
            panel.AddComponentParameter(32, "OnPickStarter",
                EventCallback.Factory.Create(this, () =>
                    OnPickImage.InvokeAsync(new ImageTarget(DragDropKind.SetCharacterStarter, sheet._id))));
            panel.AddComponentParameter(33, "OnClearStarter",
                EventCallback.Factory.Create(this, () =>
                    OnListChange.InvokeAsync(storyboard => ClearStarter(storyboard, sheet._id))));
            panel.AddComponentParameter(34, "OnSetSheetSource",
                EventCallback.Factory.Create<Guid>(this, ownerID =>
                    OnListChange.InvokeAsync(storyboard => SetSheetSource(storyboard, sheet._id, ownerID))));
            panel.AddComponentParameter(35, "OnClearSheetSource",
                EventCallback.Factory.Create(this, () =>
                    OnListChange.InvokeAsync(storyboard => ClearSheetSource(storyboard, sheet._id))));
            panel.AddComponentParameter(36, "OnReveal", EventCallback.Factory.Create<string>(this, OnReveal));
            panel.AddComponentParameter(37, "OnGoToBasePrompt", EventCallback.Factory.Create(this, OnGoToBasePrompt));
            panel.AddComponentParameter(38, "OnGoToCharacter", EventCallback.Factory.Create<Guid>(this, GoToCharacter));
            // Keyed by character id, so switching characters builds a fresh card instead of
            // reusing the previous card's state.
            panel.SetKey(sheet._id);
            panel.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private async Task Add(string name)
    {
        // The id is made here so the new tab can be selected and focused without a lookup after
        // the owner applies the change. Names are not checked for duplicates; only the id tells
        // characters apart.
        var sheet = new CharacterSheet { _id = Guid.NewGuid(), Name = name };
        await OnListChange.InvokeAsync(storyboard =>
            storyboard.CharacterSheets = storyboard.CharacterSheets.Append(sheet).ToList());
        // Selection is raised only after the list change has been awaited.
        await CurrentIDChanged.InvokeAsync(sheet._id);
        // Set last, after both awaits, so the focus runs on the render that shows the new card.
        _focusAfterRender = $"ch-{sheet._id:N}-description";
    }

    /// <summary>
    /// Removes a character and selects the one to its left, or the next one when the
    /// first is removed, and otherwise the add input, so the focus stays where the
    /// keyboard user is.
    /// </summary>
    private async Task Remove(Guid sheetID)
    {
        var sheets = Storyboard.CharacterSheets;
        var index = sheets.FindIndex(sheet => sheet._id == sheetID);
        // Chosen from the list as it stands before removal. Removing index 2 of [A, B, C] picks B;
        // removing index 0 picks B as well; an unknown id gives index -1, which also falls to the
        // second entry. A lone character leaves null.
        var neighbour = index > 0 ? sheets[index - 1] : sheets.Count > 1 ? sheets[1] : null;
        // A new filtered list replaces the old one rather than mutating it in place; an id not in
        // the list leaves it unchanged.
        await OnListChange.InvokeAsync(storyboard => storyboard.CharacterSheets =
            storyboard.CharacterSheets.Where(sheet => sheet._id != sheetID).ToList());
        await CurrentIDChanged.InvokeAsync(neighbour?._id);
        // With no character left, focus goes to the add input so the keyboard user is not stranded
        // on a removed tab.
        _focusAfterRender = neighbour is null
            ? RecordTabs.AddInputIDFor("character")
            : RecordTabs.TabID(PanelIDPrefix, KeyOf(neighbour._id));
        // Queues a render so OnAfterRenderAsync picks up the focus target just set.
        StateHasChanged();
    }

    /// <summary>
    /// Jumps the tab strip to another character, reached from the open character's
    /// card, and focuses its tab button after the render.
    /// </summary>
    private async Task GoToCharacter(Guid sheetID)
    {
        await CurrentIDChanged.InvokeAsync(sheetID);
        _focusAfterRender = RecordTabs.TabID(PanelIDPrefix, KeyOf(sheetID));
        StateHasChanged();
    }

    // Every transform takes the owner's own live storyboard object (OnListChange's
    // payload), never CharacterSheetList's own `Storyboard` parameter.

    private Task AddVariant(Guid sheetID, CharacterVariant variant) =>
        OnListChange.InvokeAsync(storyboard =>
        {
            // A sheet removed before the transform runs makes this a no-op rather than an error.
            if (storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID) is { } sheet)
                sheet.Variants = sheet.Variants.Append(variant).ToList();
        });

    private Task RemoveVariant(Guid sheetID, Guid variantID) =>
        OnListChange.InvokeAsync(storyboard =>
        {
            if (storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID) is { } sheet)
                sheet.Variants = sheet.Variants.Where(variant => variant._id != variantID).ToList();
        });

    private static void ClearReference(Storyboard storyboard, Guid sheetID)
    {
        if (storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID) is { } sheet)
            sheet.ReferenceMediaItemID = null;
    }

    /// <summary>Clears this sheet's Starter choice. See SheetSourceChoice.SetStarter.</summary>
    private static void ClearStarter(Storyboard storyboard, Guid sheetID)
    {
        if (storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID) is { } sheet)
            SheetSourceChoice.SetStarter(sheet, null);
    }

    /// <summary>
    /// Sets this sheet's source from the picked <paramref name="ownerID"/>, resolved
    /// against the storyboard's media (see <see cref="SheetSourceChoice.Set"/>).
    /// </summary>
    private void SetSheetSource(Storyboard storyboard, Guid sheetID, Guid ownerID)
    {
        if (storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID) is { } sheet)
            SheetSourceChoice.Set(sheet, MediaByID.Values, ownerID);
    }

    private static void ClearSheetSource(Storyboard storyboard, Guid sheetID)
    {
        if (storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID) is { } sheet)
            SheetSourceChoice.Clear(sheet);
    }

    private static void ClearVariantImage(Storyboard storyboard, Guid sheetID, Guid variantID)
    {
        // Either a missing sheet or a missing variant leaves the storyboard untouched.
        var variant = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID)
            ?.Variants.FirstOrDefault(candidate => candidate._id == variantID);
        if (variant is not null)
            variant.MediaItemID = null;
    }

    /// <summary>
    /// The DOM id to focus after the next render; null means leave focus alone.
    /// </summary>
    private string? _focusAfterRender;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusAfterRender is not { } element) return;
        // Cleared before the interop await, so a render landing during the call does not focus the
        // same element twice.
        _focusAfterRender = null;
        await Script.Invoke("focusElement", element);
    }
}
