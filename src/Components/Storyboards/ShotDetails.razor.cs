/*
 * Shows a shot's editable details and turns each control's change event into an edited copy of
 * Fields, passed to the parent through OnChanged. Source and making can be cleared to null, but
 * status is only ever replaced by a parsed value.
 */
namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// The shot's details under the picture: label, source, how it is made, status, source reference and scene.
/// </summary>
public partial class ShotDetails : ComponentBase
{
    public const string LabelID = "vp-shot-details-label";
    public const string SceneID = "vp-shot-details-scene";
    public const string SourceID = "vp-shot-details-source";
    public const string SourceReferenceID = "vp-shot-details-source-reference";
    public const string MakingID = "vp-shot-details-making";
    public const string StatusID = "vp-shot-details-status";

    [Parameter]
    public int SceneNumber { get; set; }

    [Parameter]
    public ShotFields Fields { get; set; } = ShotFields.Empty;

    [Parameter]
    public bool IsBusy { get; set; }

    [Parameter]
    public IReadOnlyList<int> Scenes { get; set; } = Array.Empty<int>();

    [Parameter]
    public EventCallback<ShotFields> OnChanged { get; set; }

    [Parameter]
    public EventCallback OnBlur { get; set; }

    /// <summary>
    /// Raised with the chosen scene number, or "new" for a new scene.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSceneChanged { get; set; }

    /// <summary>
    /// A null value becomes an empty string, which no enum parses, so the handlers below see it as
    /// no valid choice.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? "";

    /// <summary>
    /// Fields itself is not changed here; the edited copy goes only to OnChanged.
    /// </summary>
    private Task Change(ShotFields fields) => OnChanged.InvokeAsync(fields);

    /// <summary>
    /// An unparsable value, such as an empty selection, sets Source to null instead of keeping the
    /// old value.
    /// </summary>
    private Task SourceChanged(ChangeEventArgs e) => Change(
        Fields with
        {
            Source = Enum.TryParse(Text(e), out KeyframeSource source)
                ? source
                : null,
        });

    private Task MakingChanged(ChangeEventArgs e) => Change(
        Fields with
        {
            Making = Enum.TryParse(Text(e), out KeyframeMaking making)
                ? making
                : null,
        });

    /// <summary>
    /// An unparsable value raises no OnChanged at all, so the status keeps its current value.
    /// </summary>
    private Task StatusChanged(ChangeEventArgs e) => Enum.TryParse(Text(e), out KeyframeStatus status)
        ? Change(Fields with { Status = status })
        : Task.CompletedTask;
}
