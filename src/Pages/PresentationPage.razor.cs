using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Pages;

/// <summary>
/// One presentation, opened from the presentations list: its name, or word that it is not there.
/// </summary>
public partial class PresentationPage : ComponentBase
{
    /// <summary>How often a project folder that did not read is looked at again.</summary>
    public static readonly TimeSpan FolderRecheckInterval = TimeSpan.FromSeconds(5);

    [Parameter] public Guid ID { get; set; }

    [Inject] private IPresentationQueries Queries { get; set; } = null!;

    private Presentation? _presentation;
    private bool _isLoading = true;

    protected override async Task OnParametersSetAsync()
    {
        _isLoading = true;
        _presentation = await Queries.ByID(ID);
        _isLoading = false;
    }
}
