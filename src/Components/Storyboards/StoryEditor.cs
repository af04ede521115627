using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;


namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The Story tab's show of the song's five lines: which line each scene serves, in story order
/// from <see cref="StoryLines" />, and the LineText each scene carries. Blank lines stay listed
/// ("No scene on this line yet"), telling the reader where the story has a hole, so the tab shows
/// the whole song even while a Storyboard is being built.
/// </summary>
/// <remarks>
/// Below the show comes the scene list. It holds a record for every number in
/// <see cref="Numbers" /> — the saved scene when one carries it, otherwise a placeholder minted
/// here — so a card can be written before the record exists. An edit to a saved record is
/// forwarded as it is (<see cref="IsRecord" />); the first edit to a placeholder adopts it into
/// the Storyboard's records instead (<see cref="Adopt" />). Until then the number's placeholder
/// is the same object on every render (<see cref="PlaceholderFor" />), so an empty card can be
/// left and re-opened for as long as the page stays up.
/// </remarks>
public partial class StoryEditor : ComponentBase
{
    /// <summary>What each line is when a scene serves no line in it yet.</summary>
    public const string NoSceneOnLine = "No scene on this line yet";

    /// <summary>The id of the Add-scene button, where the reader is sent back after a removal.</summary>
    public const string AddSceneID = "vp-story-add-scene";

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "vp-story");
__builder.OpenElement(2, "section");
__builder.AddAttribute(3, "class", "vp-story-lines");
__builder.AddAttribute(4, "aria-labelledby", "vp-story-lines-title");
__builder.AddMarkupContent(5, "<h2 id=\"vp-story-lines-title\" class=\"vp-sheet-list-title\">The five lines</h2>\n        ");
__builder.OpenElement(6, "ol");
__builder.AddAttribute(7, "class", "vp-story-line-list");

foreach (StoryLineGroup lineGroup in StoryLines.Of(Storyboard))
    {
__builder.OpenElement(8, "li");
__builder.AddAttribute(9, "class", "vp-story-line");
__builder.AddAttribute(10, "data-line", (object)(lineGroup.Line));
__builder.OpenElement(11, "span");
__builder.AddAttribute(12, "class", "vp-story-line-name");
__builder.AddContent(13, 
                        StoryLineNames.For(lineGroup.Line)
                    );
__builder.CloseElement();

            // A line with no scenes still gets its row, with the hint in place of a list.
            if (lineGroup.Scenes.Count == 0)
            {
__builder.OpenElement(14, "p");
__builder.AddAttribute(15, "class", "vp-hint");
__builder.AddContent(16, NoSceneOnLine
                        );
__builder.CloseElement();
            }
            else
            {
__builder.OpenElement(17, "ul");
__builder.AddAttribute(18, "class", "vp-story-line-scenes");

                foreach (Scene scene in lineGroup.Scenes)
                {
__builder.OpenElement(19, "li");
__builder.OpenElement(20, "span");
__builder.AddAttribute(21, "class", "vp-story-line-scene");
__builder.AddContent(22, 
                                ShortName(scene)
                            );
__builder.CloseElement();

                        // Blank or whitespace-only text adds no span. Shown text is trimmed.
                        if (!string.IsNullOrWhiteSpace(scene.LineText))
                    {
__builder.OpenElement(23, "span");
__builder.AddAttribute(24, "class", "vp-story-line-text");
__builder.AddContent(25, 
                                    scene.LineText.Trim()
                                );
__builder.CloseElement();
                    }
__builder.CloseElement();
                }
__builder.CloseElement();
            }
__builder.CloseElement();
        }
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(26, "\n    ");
__builder.OpenElement(27, "section");
__builder.AddAttribute(28, "class", "vp-sheet-list");
__builder.AddAttribute(29, "aria-labelledby", "vp-story-scenes-title");
__builder.OpenElement(30, "div");
__builder.AddAttribute(31, "class", "vp-sheet-list-head");
__builder.AddMarkupContent(32, "<h2 id=\"vp-story-scenes-title\" class=\"vp-sheet-list-title\">Scenes</h2>\n            ");
__builder.OpenElement(33, "button");
__builder.AddAttribute(34, "type", "button");
__builder.AddAttribute(35, "id", AddSceneID);
__builder.AddAttribute(36, "class", "vp-btn vp-btn-primary vp-btn-tiny");
__builder.AddAttribute(37, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddScene));
__builder.AddContent(38, "Add scene");
__builder.CloseElement();
__builder.CloseElement();
        // With no numbers, whether from records or cards, the list gives way to the empty state.
        if (Numbers.Count == 0)
        {
            __builder.OpenComponent<EmptyState>(39);
            __builder.AddComponentParameter(40, "HeadingLevel", 3);
            __builder.AddComponentParameter(41, "Title", "No scenes yet");
            __builder.AddAttribute(42, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(43, "Add a scene, or give the cards on the Storyboard tab a scene number.");
            }));
            __builder.CloseComponent();
        }
        else
        {
__builder.OpenElement(44, "ol");
__builder.AddAttribute(45, "class", "vp-sheet-cards");
__builder.AddAttribute(46, "aria-label", "Scenes");

            foreach (int number in Numbers)
                {
                    // The scene's record already exists, or this is the scene it will be.
                    Scene? existing = SceneRecords.Find(Storyboard, number);
                    // A number with no record gets its cached placeholder. That placeholder keeps
                    // the same id on every render, which the key below relies on.
                    Scene scene = existing ?? PlaceholderFor(number);
__builder.OpenElement(47, "li");
// Keyed by id, so a card's editor survives renumbering and reordering. Adoption keeps the
// placeholder's id, so the editor also survives that.
__builder.SetKey(scene._id);
__builder.OpenComponent<SceneEditor>(48);
__builder.AddComponentParameter(49, "Scene", scene);
// Whether this card holds a saved record, which decides how its edits are forwarded.
__builder.AddComponentParameter(50, "IsRecord", existing is not null);
__builder.AddComponentParameter(51, "CardCount", CardCount(number));
// Excluded by id, so a placeholder is refused every number a record holds.
__builder.AddComponentParameter(52, "OtherNumbers", OtherRecordNumbers(scene));
// The scene's own number is left out, so its cards never count against it. Each number is listed
// once.
__builder.AddComponentParameter(53, "CardNumbers", OtherCardNumbers(scene));
// Each pass of the loop has its own scene variable, so every card's callbacks act on that card's
// scene.
__builder.AddComponentParameter(54, "OnChanged", EventCallback.Factory.Create(this, () => Changed(scene)));
__builder.AddComponentParameter(55, "OnCommitNow", EventCallback.Factory.Create(this, () => CommitNow(scene)));
__builder.AddComponentParameter(56, "OnRenumber", EventCallback.Factory.Create<int>(this, (int newNumber) => Renumber(scene, newNumber)));
__builder.AddComponentParameter(57, "OnRemove", EventCallback.Factory.Create(this, () => Remove(scene)));
__builder.CloseComponent();
__builder.CloseElement();
                }
__builder.CloseElement();
        }
__builder.CloseElement();
__builder.CloseElement();
    }

    #region fields

    /// <summary>The Storyboard whose scenes are edited here.</summary>
    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = default!;

    /// <summary>
    /// Fires after any debounced edit to the storyboard's tree. The page saves.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Fires after a change that belongs saved at once.
    /// </summary>
    [Parameter]
    public EventCallback OnCommitNow { get; set; }

    /// <summary>
    /// A change to the set of scenes (an addition, adoption, renumber or removal), which the
    /// page applies to its Storyboard.
    /// </summary>
    [Parameter]
    public EventCallback<Action<Storyboard>> OnListChange { get; set; }

    [Inject] private VideoProducerScript Script { get; set; } = default!;

    /// <summary>
    /// Placeholders for scene numbers that have no record yet, so their cards can be written,
    /// one per number.
    /// </summary>
    private readonly Dictionary<int, Scene> _placeholders = [];

    /// <summary>
    /// Ids of scenes whose adoption (the creating write) is in flight, so edits arriving
    /// meanwhile are forwarded instead of minting the record a second time.
    /// </summary>
    private readonly HashSet<Guid> _adopting = [];

    /// <summary>
    /// The id of the element to focus after the next render, or null when none is pending.
    /// </summary>
    private string? _focusAfterRender;

    /// <summary>
    /// Recomputed on each read. The render reads it twice, once for the count and once for the
    /// loop.
    /// </summary>
    private IReadOnlyList<int> Numbers => SceneRecords.Numbers(Storyboard);

    #endregion

    #region display

    /// <summary>
    /// The scene, as a line's list names it.
    /// </summary>
    /// <param name="scene">The scene the row names.</param>
    /// <returns>The number, then the scene's title; "Scene N" while it has no title.</returns>
    private static string ShortName(Scene scene) =>
        string.IsNullOrWhiteSpace(scene.Title)
            ? $"Scene {scene.Number}"
            : $"{scene.Number} · {scene.Title.Trim()}";

    /// <summary>How many cards carry the scene's number.</summary>
    private int CardCount(int number) =>
        Storyboard.Keyframes.Count(keyframe => keyframe.SceneNumber == number);

    /// <summary>The refusal list for the scene's Number field: the other records' numbers.</summary>
    private IReadOnlyList<int> OtherRecordNumbers(Scene scene) =>
        Storyboard.Scenes
            .Where(other => other._id != scene._id)
            .Select(other => other.Number)
            .ToList();

    /// <summary>The numbers the cards carry, other than the scene's own, each once.</summary>
    private IReadOnlyList<int> OtherCardNumbers(Scene scene) =>
        Storyboard.Keyframes
            .Select(keyframe => keyframe.SceneNumber)
            .Where(number => number != scene.Number)
            .Distinct()
            .ToList();

    /// <summary>
    /// The placeholder that stands in for an unsaved scene, creating it on first ask.
    /// </summary>
    /// <param name="number">The scene number the card carries.</param>
    /// <returns>The number's placeholder record — the same object on every render until the
    /// number is adopted.</returns>
    private Scene PlaceholderFor(int number) =>
        _placeholders.TryGetValue(number, out Scene? scene)
            ? scene
            : _placeholders[number] = new Scene { _id = Guid.NewGuid(), Number = number };

    /// <summary>Whether the scene is the saved record in the Storyboard rather than a placeholder.</summary>
    /// <param name="scene">The scene a card's editor holds.</param>
    /// <returns>True when one of the Storyboard's records is that scene.</returns>
    private bool IsRecord(Scene scene) =>
        Storyboard.Scenes.Any(record => record._id == scene._id);

    /// <summary>Forwards an edit, first adopting the scene if it is still a placeholder.</summary>
    /// <param name="scene">The scene a card's editor holds.</param>
    private async Task Changed(Scene scene)
    {
        if (IsRecord(scene) || _adopting.Contains(scene._id))
        {
            await OnChanged.InvokeAsync();
        }
        else
        {
            // The first edit to a placeholder is carried by the list change alone. OnChanged is
            // not fired for it as well.
            await Adopt(scene);
        }
    }

    /// <summary>Forwards an immediate save, first adopting a placeholder like <see cref="Changed"/>.</summary>
    /// <param name="scene">The scene a card's editor holds.</param>
    private async Task CommitNow(Scene scene)
    {
        if (IsRecord(scene) || _adopting.Contains(scene._id))
        {
            await OnCommitNow.InvokeAsync();
        }
        else
        {
            await Adopt(scene);
        }
    }

    /// <summary>
    /// Mints a placeholder into the storyboard's records, in number order.
    /// </summary>
    /// <param name="scene">The placeholder a card's editor holds.</param>
    private async Task Adopt(Scene scene)
    {
        // The id stays here only while the page applies the change. Edits that arrive in that
        // window go to OnChanged in place of a second adoption. The finally clears it even when
        // the callback throws.
        _adopting.Add(scene._id);

        try
        {
            await OnListChange.InvokeAsync(storyboard =>
            {
                // The placeholder is dropped only when the cached one for this number is this very
                // object. Another card's placeholder stored under the same number stays. The drop
                // happens even when the guard below refuses the record, so the next render finds
                // the existing record or mints a fresh placeholder.
                if (_placeholders.TryGetValue(scene.Number, out Scene? placeholder)
                    && placeholder._id == scene._id)
                {
                    _placeholders.Remove(scene.Number);
                }

                // Defensive: not a second record if one already carries the number.
                if (storyboard.Scenes.Any(record => record._id == scene._id || record.Number == scene.Number))
                {
                    return;
                }

                // Appending and sorting keeps the records in number order. Adopting 2 into [1, 4]
                // gives [1, 2, 4].
                storyboard.Scenes = storyboard.Scenes.Append(scene).OrderBy(record => record.Number).ToList();
            });
        }
        finally
        {
            _adopting.Remove(scene._id);
        }
    }

    /// <summary>
    /// Gives a scene a new number, and rewrites the keyframes that carried the old one:
    /// the scene's row and its cards renumber together.
    /// </summary>
    /// <param name="scene">The scene the card's editor holds — its record, or a placeholder.</param>
    /// <param name="newNumber">The number the swap offered.</param>
    /// <returns>The task of the save the change earns.</returns>
    private Task Renumber(Scene scene, int newNumber)
    {
        return OnListChange.InvokeAsync(storyboard =>
        {
            // Read when the page applies the change, not when the card asked for it.
            int oldNumber = scene.Number;

            // Nothing changes when the number is the same or another record already holds it. The
            // scene's own record is skipped by id.
            if (newNumber == oldNumber || storyboard.Scenes.Any(other => other._id != scene._id && other.Number == newNumber))
            {
                return;
            }

            // Defensive as well: a scene's number should not be held by a card from another scene.
            if (storyboard.Keyframes.Any(keyframe => keyframe.SceneNumber == newNumber))
            {
                return;
            }

            scene.Number = newNumber;

            // All cards on the old number follow. A scene 3 with two cards renumbered to 7 leaves
            // both cards on 7.
            foreach (Keyframe keyframe in storyboard.Keyframes.Where(keyframe => keyframe.SceneNumber == oldNumber))
            {
                keyframe.SceneNumber = newNumber;
            }

            // Keep the tree in number order, so the package reads top to bottom and numbers hold.
            storyboard.Scenes = storyboard.Scenes.OrderBy(record => record.Number).ToList();
        });
    }

    /// <summary>
    /// Adds a scene under the next unused number, then sends the reader to its title field.
    /// </summary>
    private async Task AddScene()
    {
        // The number is taken from the Storyboard as it stands before the page applies the
        // addition.
        Scene scene = new() { _id = Guid.NewGuid(), Number = SceneRecords.NextUnusedNumber(Storyboard) };
        await OnListChange.InvokeAsync(storyboard =>
        {
            storyboard.Scenes = storyboard.Scenes.Append(scene).OrderBy(record => record.Number).ToList();
        });

        // Set after the list change completes, so the scene's title field exists by the render
        // that reads this.
        _focusAfterRender = SceneEditor.PrefixOf(scene) + "title";
    }

    /// <summary>
    /// Removes a scene's record. Its keyframes stay as they are.
    /// </summary>
    private async Task Remove(Scene scene)
    {
        await OnListChange.InvokeAsync(storyboard =>
        {
            // Matched by id, so removing a placeholder, which has no record, leaves the list as it
            // was.
            storyboard.Scenes = storyboard.Scenes.Where(record => record._id != scene._id).ToList();
        });

        // Send the reader back to the Add-scene button, so the removal has an outcome.
        _focusAfterRender = AddSceneID;
        // Queues a render so that OnAfterRenderAsync runs and picks up the focus target.
        StateHasChanged();
    }
    #endregion

    #region state

    /// <summary>Moves the reader to the control an addition or removal asked for, once it exists.</summary>
    /// <param name="firstRender">Whether this is the render that created the component.</param>
    /// <returns>A completed task.</returns>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusAfterRender is not { } id)
        {
            return;
        }

        // Cleared before the script call is awaited, so a render that runs during the call does
        // not move focus a second time.
        _focusAfterRender = null;
        await Script.Invoke("focusElement", new object[] { id });
    }
    #endregion

}
