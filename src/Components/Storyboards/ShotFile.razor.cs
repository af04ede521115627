namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// The shot's linked file. Linking or changing it asks the editor to open the picker; clearing it unlinks the file and then
/// moves focus to the link button.
/// </summary>
public partial class ShotFile : ComponentBase
{
    public const string LinkID = "vp-shot-file-link";
    public const string ChangeID = "vp-shot-file-change";

    private bool _focusLinkAfterRender;

    [Inject]
    private VideoProducerScript Script { get; set; } = null!;

    /// <summary>
    /// The linked file, when it is known.
    /// </summary>
    [Parameter]
    public MediaItem? Asset { get; set; }

    [Parameter]
    public bool HasAssetID { get; set; }

    /// <summary>
    /// When set, the link button is not shown as the primary action.
    /// </summary>
    [Parameter]
    public bool IsStartImageShown { get; set; }

    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>
    /// Asks the editor to open the media picker, with the ID of the button that was clicked.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnPickAsset { get; set; }

    [Parameter]
    public EventCallback OnClearAsset { get; set; }

    private string MissingFileText => Asset is not null
        ? MediaPaths.FileNameOf(Asset.RelativePath) + " is not in the media folder"
        : "The linked file is not in the media folder";

    private async Task Clear()
    {
        // Awaited first so the parent can clear HasAssetID before focus is requested.
        await this.OnClearAsset.InvokeAsync();
        this._focusLinkAfterRender = true;
        // Forces a render so OnAfterRenderAsync runs even when the parent does not re-render.
        this.StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The link button exists only while HasAssetID is false, so the flag stays set until a
        // render without an ID.
        if (!this._focusLinkAfterRender || this.HasAssetID)
        {
            return;
        }

        // Cleared before the call so later renders do not pull focus back again.
        this._focusLinkAfterRender = false;
        await this.Script.Invoke("focusElement", LinkID);
    }
}
