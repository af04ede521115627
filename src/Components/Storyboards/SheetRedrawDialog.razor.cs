namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.Components.Characters;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// Lets a character's sheet be started from another character's sheet, which guides its drawing style and
/// layout. The sheet picked is not changed.
/// </summary>
public partial class SheetRedrawDialog : ComponentBase
{
    /// <summary>The element of the dialog that explains which sheet could be used.</summary>
    public const string HintID = "vp-redraw-hint";

    /// <summary>The control that leaves any chosen sheet unused again.</summary>
    public const string ClearID = "vp-redraw-clear";

    /// <summary>
    /// The start of a sheet choice element's <c>id</c>; the candidate's position in the list follows.
    /// </summary>
    public const string TileIDPrefix = "vp-redraw-source-";

    /// <summary>The control that closes the dialog without using a sheet.</summary>
    public const string CancelID = "vp-redraw-cancel";

    /// <summary>The control that uses the chosen sheet as a guide.</summary>
    public const string UseID = "vp-redraw-use";

    /// <summary>
    /// Null while no sheet is chosen; it can still hold an identifier that is no longer among the
    /// candidates.
    /// </summary>
    private Guid? _chosenSheetID;

    /// <summary>
    /// Id of the element to focus after the next render; set by ClearChoice and used once.
    /// </summary>
    private string? _focusAfterRender;

    /// <summary>The storyboard whose characters' sheets are offered.</summary>
    [Parameter, EditorRequired]
    public Storyboard Storyboard { get; set; } = null!;

    /// <summary>The sheet being started, whose drawing style and layout are to be guided.</summary>
    [Parameter, EditorRequired]
    public CharacterSheet Sheet { get; set; } = null!;

    /// <summary>Every image in the library, from which the chosen sheet's own image is found.</summary>
    [Parameter]
    public IReadOnlyDictionary<Guid, MediaItem> MediaByID { get; set; } = new Dictionary<Guid, MediaItem>();

    /// <summary>A choice made before the dialog reopened, chosen again; absent when there was none.</summary>
    [Parameter]
    public Guid? InitialChoiceCharacterSheetID { get; set; }

    /// <summary>Closes the dialog without using a sheet.</summary>
    [Parameter, EditorRequired]
    public EventCallback OnClose { get; set; }

    /// <summary>Receives the identifier of the sheet chosen as a guide.</summary>
    [Parameter, EditorRequired]
    public EventCallback<Guid> OnUseSheet { get; set; }

    [Inject]
    private VideoProducerScript Script { get; set; } = null!;

    /// <summary>The display name of the character whose sheet is started, for the dialog's heading and hint.</summary>
    private string DisplayName => CharacterNames.Of(Sheet);

    /// <summary>
    /// Every other sheet that can be used as a guide; empty when there is no other sheet to use.
    /// </summary>
    private IReadOnlyList<SheetSourceCandidate> Candidates =>
        SheetRedrawComposer.Candidates(Storyboard, Sheet, MediaByID.Values);

    /// <summary>The chosen sheet, found among the others by its identifier; absent once none is chosen.</summary>
    private SheetSourceCandidate? Chosen
    {
        get
        {
            if (_chosenSheetID == null)
            {
                return null;
            }

            // Looked up among the current candidates on every read, so an identifier that is no
            // longer offered yields null. Use then stays disabled and Clear stays hidden.
            return Candidates.FirstOrDefault(candidate => candidate.CharacterSheetID == _chosenSheetID);
        }
    }

    /// <summary>The <c>id</c> of the sheet choice element at the given position.</summary>
    public static string TileID(int index) => TileIDPrefix + index;

    /// <summary>The character whose sheet this is, by name; one not found is shown as an unnamed character.</summary>
    public static string OwnerOf(Storyboard storyboard, SheetSourceCandidate candidate)
    {
        var sheet = storyboard.CharacterSheets.FirstOrDefault(candidateSheet => candidateSheet._id == candidate.CharacterSheetID);
        return sheet == null ? "Unnamed character" : CharacterNames.Of(sheet);
    }

    protected override void OnInitialized()
    {
        // Taken only at initialization, so a later value of the parameter does not override a
        // choice made in the dialog.
        _chosenSheetID = InitialChoiceCharacterSheetID;
    }

    /// <summary>Chooses a sheet, or stops choosing one if it is already the chosen one.</summary>
    private void Press(Guid characterSheetID)
    {
        _chosenSheetID = _chosenSheetID == characterSheetID ? null : characterSheetID;
    }

    /// <summary>
    /// Stops using the chosen sheet and, when one was chosen, moves the keyboard focus to its choice element
    /// after the next render, since the clear control itself goes away.
    /// </summary>
    private void ClearChoice()
    {
        var chosen = Chosen;
        if (chosen != null)
        {
            // Uses the same candidate order the tiles are rendered in, so the id matches the tile
            // that showed the cleared choice.
            _focusAfterRender = TileID(Candidates.ToList().IndexOf(chosen));
        }

        _chosenSheetID = null;
    }

    /// <summary>Passes the chosen sheet on, doing nothing when none is chosen.</summary>
    private Task UseSheet()
    {
        var chosen = Chosen;
        // The Use button is disabled without a choice, but this check also keeps the callback from
        // being invoked without a chosen sheet.
        return chosen == null ? Task.CompletedTask : OnUseSheet.InvokeAsync(chosen.CharacterSheetID);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The tile to focus only exists in the page after a render, so the focus is moved here
        // rather than in ClearChoice.
        string? elementID = _focusAfterRender;
        if (elementID == null)
        {
            return;
        }

        // Cleared before the script call, so a render that happens while the call runs does not
        // move the focus a second time.
        _focusAfterRender = null;
        await Script.Invoke("focusElement", elementID);
    }
}
