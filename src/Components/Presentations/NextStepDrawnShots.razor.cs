using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components.Locations;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

/// <summary>
/// One row per drawn shot without links. Character, outfit and location are
/// select boxes per row, pre-filled from the guessed links; a view box shows
/// where the row's location has views. The rows save on change. "Confirm all"
/// commits every row as shown.
///
/// This component only edits; it raises OnConfirmed after a confirm so the
/// page can redraw its heading and the continue strip, and OnAskAgent for
/// the continue strip's other path.
/// </summary>
public partial class NextStepDrawnShots
{
    [Inject]
    private IErrorLogger Logger { get; set; }

    /// <summary>
    /// Held-back rows, by keyframe id, remembered while the page lives so a
    /// choice the reader shrugs off survives switching tabs.
    /// </summary>
    private readonly Dictionary<PersistableId, LinkGuess> _rows = [];

    /// <summary>
    /// Rows that have been confirmed, remembered while the page lives so a
    /// confirm still holds after the section is drawn again (the fetched model
    /// still shows the shot as unlinked until the save settles).
    /// </summary>
    private readonly HashSet<PersistableId> _confirmedIDs = [];

    /// <summary>
    /// The driver's own view picks, by keyframe id, for the same reason: a
    /// pick that names no location row says nothing, so it is kept where the
    /// rebuild cannot drop it.
    /// </summary>
    private readonly Dictionary<PersistableId, PersistableId?> _viewIDs = [];

    /// <summary>
    /// Drawn shot ids without links, in timeline order, handed in by the page.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<PersistableId> KeyframeIDs { get; set; } = [];

    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; }

    /// <summary>
    /// The shots whose rows the reader has changed by hand. Held shots keep
    /// their row; confirmed shots drop away.
    /// </summary>
    [Parameter, EditorRequired]
    public HashSet<PersistableId> HeldIDs { get; set; }

    [CascadingParameter]
    public StoryboardWorkspaceHandle Handle { get; set; }

    /// <summary>
    /// Where a shot opened from a row returns to.
    /// </summary>
    [Parameter]
    public ShotReturn ShotReturn { get; set; }

    /// <summary>
    /// "No" to all of them: the continue step's ask-the-agent call away.
    /// </summary>
    [Parameter]
    public EventCallback OnAskAgent { get; set; }

    /// <summary>
    /// Raised after "Confirm all" saved, so the page can redraw its heading
    /// and the continue strip beside this section.
    /// </summary>
    [Parameter]
    public EventCallback OnConfirmed { get; set; }

    /// <summary>
    /// Every media item in the storyboard artboard, by id, handed in by the
    /// page. A shot row shows the shot's image thumb from it where present.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<PersistableId, MediaItem> MediaByID { get; set; } = new Dictionary<PersistableId, MediaItem>();

    /// <summary>
    /// The shots named by KeyframeIDs that the storyboard still holds, in the
    /// given order.
    /// </summary>
    private List<Keyframe> Cards =>
        [.. KeyframeIDs.Select(id => Storyboard.Keyframes.FirstOrDefault(card => card._id == id))
            .Where(card => card is not null)!];

    /// <summary>
    /// Whether any row has somewhere to point -- locations with views -- so the
    /// Location footer sits over a column, not at an empty indent.
    /// </summary>
    private bool ShowViewColumn =>
        Cards.Any(card => RowOf(card).LocationID is { } locationID &&
            Storyboard.Locations.Any(location => location._id == locationID && location.Views.Count > 0));

    /// <summary>
    /// The element id for the shot's open button, per shot.
    /// </summary>
    private static string OpenID(Keyframe card) => $"vp-next-links-open-{card._id:N}";

    /// <summary>
    /// A select's element id, per shot and column, so the footer label points
    /// at the single control it names and opens it on click.
    /// </summary>
    private static string SelectID(Keyframe card, string field) => $"vp-next-links-{field}-{card._id:N}";

    /// <summary>
    /// The displayed part of a shot's key: its title and prompt, blank pieces
    /// skipped.
    /// </summary>
    private static string ShotText(Keyframe card) => string.Join(" · ",
        new[] { card.Title, card.Prompt }
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text.Trim()));

    /// <summary>
    /// The row as it currently stands: a reader's own choice while held, else
    /// its card's saved links plus the reading.
    /// </summary>
    private LinkGuess RowOf(Keyframe card)
    {
        // A held id with no stored row here falls through to the card and its guess.
        if (HeldIDs.Contains(card._id) && _rows.TryGetValue(card._id, out var held))
        {
            return held;
        }

        // Confirmed shots get no guess, so a confirmed row shows only what its card states while
        // the fetched model may still show it unlinked.
        var saved = _confirmedIDs.Contains(card._id)
            ? new LinkGuess(null, null, null)
            : LinkGuesses.Of(Storyboard, card);
        // A card that names a character or says no one is on screen counts as stated, so its first
        // character wins over the guess, even when that gives no sheet at all.
        var hasStatedLinks = card.Characters.Count > 0 || card.NoOneOnScreen;
        // The card's own location wins; the guess only fills a missing one.
        return new LinkGuess(
            hasStatedLinks ? card.Characters.FirstOrDefault()?.CharacterSheetID : saved.CharacterSheetID,
            hasStatedLinks ? card.Characters.FirstOrDefault()?.CharacterVariantID : saved.CharacterVariantID,
            card.LocationID ?? saved.LocationID);
    }

    /// <summary>
    /// The "Who" box changed: new character, outfit reset.
    /// </summary>
    private Task CharacterChanged(Keyframe card, ChangeEventArgs e) =>
        Changed(card, RowOf(card) with { CharacterSheetID = ID(e), CharacterVariantID = null }, ViewIDOf(card, RowOf(card)));

    /// <summary>
    /// The "Outfit" box changed.
    /// </summary>
    private Task OutfitChanged(Keyframe card, ChangeEventArgs e) =>
        Changed(card, RowOf(card) with { CharacterVariantID = ID(e) }, ViewIDOf(card, RowOf(card)));

    /// <summary>
    /// The "Where" box changed: new location, view reset.
    /// </summary>
    private Task LocationChanged(Keyframe card, ChangeEventArgs e) =>
        Changed(card, RowOf(card) with { LocationID = ID(e) }, null);

    /// <summary>
    /// The "View" box changed.
    /// </summary>
    private Task ViewChanged(Keyframe card, ChangeEventArgs e) =>
        Changed(card, RowOf(card), ID(e));

    /// <summary>
    /// The view to save with a row: the reader's own pick while held, else the
    /// shot's saved view where the row still has its location, else none.
    /// </summary>
    private PersistableId? ViewIDOf(Keyframe card, LinkGuess row) =>
        HeldIDs.Contains(card._id) && _viewIDs.TryGetValue(card._id, out var held)
            ? held
            : row.LocationID == card.LocationID ? card.LocationViewID : null;

    /// <summary>
    /// The blank options carry an empty value, which fails to parse, so "Nobody on screen", "Main
    /// look", "None" and "Main image" all come out as no id.
    /// </summary>
    private static PersistableId? ID(ChangeEventArgs e) =>
        Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;

    private async Task Changed(Keyframe card, LinkGuess row, PersistableId? viewID)
    {
        // Row and view are kept and the shot held before saving, so the reader's pick still shows
        // when the save fails.
        _rows[card._id] = row;
        _viewIDs[card._id] = viewID;
        // HeldIDs is the page's own set, so this also marks the shot as held for the page.
        HeldIDs.Add(card._id);
        _error = null;
        await Save(card, row, viewID);
    }

    /// <summary>
    /// Confirms every row as shown -- each one's save is committed regardless
    /// of agent judgment. Rows confirm one at a time, in page order.
    /// </summary>
    private async Task ConfirmAll()
    {
        _isBusy = true;
        // Set before the saves, so every row without a location shows "Needs a location",
        // including rows whose save failed.
        _confirmed = true;
        _error = null;
        try
        {
            foreach (var card in Cards)
            {
                // A failed save does not stop the loop; that row stays held, and _error shows only
                // the latest failure.
                if (await Save(card, RowOf(card), ViewIDOf(card, RowOf(card))))
                {
                    // Unheld and marked confirmed, the row reads from the card from now on and no
                    // guess is laid over it.
                    HeldIDs.Remove(card._id);
                    _confirmedIDs.Add(card._id);
                }
            }
        }
        finally
        {
            // Re-enables the button even if building a row throws.
            _isBusy = false;
        }
        // Raised even when some rows failed to save.
        await OnConfirmed.InvokeAsync();
    }

    /// <summary>
    /// Opens the locations tab, for a confirmed row that still needs a location.
    /// </summary>
    private Task ShowLocations() => Handle.ShowTab("locations");

    /// <summary>
    /// Saves one row through the page's queued keyframe update, showing this
    /// section's error with a retry wording on failure.
    /// </summary>
    private async Task<bool> Save(Keyframe card, LinkGuess row, PersistableId? viewID)
    {
        try
        {
            var copy = card.Copy();
            // Save keeps at most one character, so any further characters on the card are dropped.
            copy.Characters = row.CharacterSheetID is { } sheetID
                ? [new KeyframeCharacter(sheetID, row.CharacterVariantID)]
                : [];
            // "Nobody on screen" is saved as a stated choice, so later reads of this card skip the
            // guess.
            copy.NoOneOnScreen = row.CharacterSheetID is null;
            KeyframeLocation.Set(Storyboard, copy, row.LocationID, viewID);
            await Handle.UpdateKeyframe(copy);
            return true;
        }
        catch (Exception e)
        {
            Logger.AddToErrorLog(e, "Could not save who and where for a shot.");
            // The exception's message is shown to the reader.
            _error = $"Could not save: {e.Message}. Try again.";
            return false;
        }
    }
}
