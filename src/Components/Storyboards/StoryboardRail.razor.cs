using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The storyboard: an ordered rail of keyframe cards, with a running-time summary, a
/// ready count, add buttons and drag reorder. Edits, moves, removes, picks and clears
/// from the cards are passed straight up to the host.
/// </summary>
public partial class StoryboardRail : ComponentBase
{
    /// <summary>
    /// Shown as the hover title on the add-from-selection buttons while no image is selected.
    /// </summary>
    public const string NoSelectionReason = "Select images in the media pool first.";

    private readonly Dictionary<Guid, KeyframeCard> _cards = new();
    private List<Keyframe> _ordered = new();
    private IReadOnlyList<int> _scenes = Array.Empty<int>();
    private int? _currentScene;
    private string? _focusAfterRender;
    private string? _scrollAfterRender;

    [Inject] VideoProducerScript Script { get; set; } = default!;

    /// <summary>
    /// The media items selected in the media pool. The add-from-selection buttons count
    /// the images among them.
    /// </summary>
    [Parameter]
    public IReadOnlyList<MediaItem> SelectedMedia { get; set; } = Array.Empty<MediaItem>();
    [Parameter, EditorRequired] public Storyboard Storyboard { get; set; } = default!;
    [Parameter] public EventCallback<(Guid KeyframeID, int To)> OnMove { get; set; }
    [Parameter] public EventCallback<Keyframe> OnUpdate { get; set; }
    [Parameter] public EventCallback<Guid> OnRemove { get; set; }
    [Parameter] public EventCallback<(Guid KeyframeID, bool OnMissing)> OnOpenShot { get; set; }
    [Parameter] public EventCallback OnAdd { get; set; }
    [Parameter] public EventCallback OnAddFromSelection { get; set; }
    [Parameter] public EventCallback<Guid> OnPickImage { get; set; }
    [Parameter] public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();
    /// <summary>
    /// Disables the add buttons and marks the rail busy while the host is working.
    /// </summary>
    [Parameter] public bool IsBusy { get; set; }

    /// <summary>
    /// The storyboard's summary, worked out from the ordered keyframes on each read.
    /// </summary>
    StoryboardSummary Summary
    {
        // This is recomputed on every read, and the markup reads it once per render.
        get => StoryboardSummary.Of(_ordered);
    }

    /// <summary>
    /// How many keyframes meet their requirements and are ready.
    /// </summary>
    int ReadyCount =>
        _ordered.Count(keyframe => KeyframeRequirements.Of(Storyboard, keyframe, MediaByID.Values).IsReady);

    /// <summary>
    /// Whether every keyframe is ready.
    /// </summary>
    bool AllReady => ReadyCount == _ordered.Count;

    /// <summary>
    /// How many selected media items are images, which is what the add buttons add.
    /// </summary>
    int SelectedImageCount => SelectedMedia.Count(item => item.Kind == FileKind.Image);

    protected override void OnParametersSet()
    {
        // Card positions, and the "from" index passed to Move, come from this Sequence order.
        _ordered = Storyboard.Keyframes.OrderBy(keyframe => keyframe.Sequence).ToList();
        _scenes = SceneRecords.Numbers(Storyboard);

        // ToList takes a snapshot, because removing from the dictionary while enumerating its keys
        // would throw. References to cards whose keyframe is gone are dropped here.
        foreach (var id in _cards.Keys.Where(id => _ordered.All(keyframe => keyframe._id != id)).ToList())
        {
            _cards.Remove(id);
        }
    }

    /// <summary>
    /// The keyframe's chosen image, or null when it has none or the pool no longer holds
    /// the item.
    /// </summary>
    MediaItem? ImageFor(Keyframe keyframe) =>
        keyframe.ImageMediaItemID is { } id && MediaByID.TryGetValue(id, out var item) ? item : null;

    /// <summary>
    /// The keyframe's end image, or null when there is none or the pool no longer holds
    /// the item.
    /// </summary>
    MediaItem? EndImageFor(Keyframe keyframe) =>
        KeyframeEndImage.Of(Storyboard, keyframe) is { } id && MediaByID.TryGetValue(id, out var item) ? item : null;

    /// <summary>
    /// The element ID of a keyframe card's control, used for the focus and scroll handoffs.
    /// </summary>
    static string ButtonID(Guid keyframeID, string suffix) =>
        "kf-" + keyframeID.ToString("N") + "-" + suffix;

    /// <summary>
    /// Raises the move, then picks the control to focus after render: the right one when
    /// the keyframe landed first, the left one when it landed last, otherwise the side it
    /// moved toward.
    /// </summary>
    async Task Move(Keyframe keyframe, int from, int to)
    {
        await OnMove.InvokeAsync((keyframe._id, to));
        // Rules in order: the first slot always gets "right" and the last slot gets "left".
        // Otherwise it is the direction of travel. With five keyframes, moving 3 to 0 gives
        // "right" and moving 1 to 4 gives "left". With a single keyframe, 0 gives "right".
        var targetSide = to < from ? "left" : "right";
        if (to == 0) targetSide = "right";
        else if (to >= _ordered.Count - 1) targetSide = "left";

        _focusAfterRender = ButtonID(keyframe._id, targetSide);
    }

    /// <summary>
    /// Clears the image on a copy of the keyframe and raises it as an update.
    /// </summary>
    Task ClearImage(Keyframe keyframe)
    {
        // The change goes on a copy, so the rendered keyframe changes only when the host passes it
        // back.
        var updated = keyframe.Copy();
        updated.ImageMediaItemID = null;
        return OnUpdate.InvokeAsync(updated);
    }

    /// <summary>
    /// Raises the removal, then opens the actions of the neighbouring card, the next one or
    /// the earlier one when the last was removed, and focuses its remove button; with no
    /// keyframe left the focus goes to the add button.
    /// </summary>
    async Task Remove(Keyframe keyframe, int position)
    {
        // The neighbour is chosen before the removal is raised, because the host may pass a new
        // storyboard during the await and OnParametersSet then rebuilds _ordered. The position is
        // the index the card was rendered with.
        var next = position + 1 < _ordered.Count ? _ordered[position + 1]
                 : position > 0 ? _ordered[position - 1]
                 : null;

        await OnRemove.InvokeAsync(keyframe._id);

        // A card with no captured reference is skipped, and only the focus handoff applies.
        if (next is not null && _cards.TryGetValue(next._id, out var card))
        {
            card.ShowActions();
        }

        _focusAfterRender = next is null ? "vp-storyboard-add" : ButtonID(next._id, "remove");
        StateHasChanged();
    }

    /// <summary>
    /// Marks the scene current and scrolls its first keyframe's card into view after render.
    /// </summary>
    void ScrollToScene(int scene)
    {
        var first = _ordered.FirstOrDefault(keyframe => keyframe.SceneNumber == scene);
        // An unknown scene leaves the current scene and any pending scroll unchanged.
        if (first is null) return;

        _currentScene = scene;
        _scrollAfterRender = ButtonID(first._id, "card");
    }

    /// <summary>
    /// Has every card flush its pending edits, in storyboard order.
    /// </summary>
    public async Task FlushEdits()
    {
        // This iterates a copy taken at the start, so cards flush in the order of that moment. A
        // keyframe without a captured card is skipped.
        foreach (var keyframe in _ordered.ToList())
        {
            if (_cards.TryGetValue(keyframe._id, out var card))
            {
                await card.FlushEdits();
            }
        }
    }

    /// <summary>
    /// Scrolls the keyframe's card into view and focuses the named control after the next
    /// render.
    /// </summary>
    public void FocusAfterRender(Guid keyframeID, string suffix)
    {
        _scrollAfterRender = ButtonID(keyframeID, "card");
        _focusAfterRender = ButtonID(keyframeID, suffix);
        StateHasChanged();
    }

    /// <summary>
    /// Performs the deferred browser work: the scroll asked for since the last render, then
    /// the focus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both requests are taken and cleared before any await. A render that happens during the
        // script calls then does not repeat them, and a request made meanwhile waits for the next
        // render.
        var scroll = _scrollAfterRender;
        var focus = _focusAfterRender;
        _scrollAfterRender = null;
        _focusAfterRender = null;

        // The scroll runs before the focus.
        if (scroll is not null) await Script.Invoke("scrollIntoViewByID", scroll);
        if (focus is not null) await Script.Invoke("focusElement", focus);
    }
}
