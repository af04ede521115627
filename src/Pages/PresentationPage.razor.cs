using Microsoft.AspNetCore.Components;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Presentations;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Pages;

/// <summary>
/// One presentation, opened from the presentations list: its storyboard's workspace with the brief, the steps and the
/// next step as tabs of their own, kept saved as it is edited here and following saves made elsewhere.
/// </summary>
public partial class PresentationPage : ComponentBase, IAsyncDisposable
{
    /// <summary>How often a project folder that did not read is looked at again.</summary>
    public static readonly TimeSpan FolderRecheckInterval = TimeSpan.FromSeconds(5);

    private const string NextKey = "next";
    private const string BriefKey = "brief";
    private const string StepsKey = "steps";

    /// <summary>The presentation's tabs come before the storyboard's, the next step first.</summary>
    private static readonly IReadOnlyList<string> TabOrder = [NextKey, BriefKey, StepsKey];

    [Parameter] public Guid ID { get; set; }

    /// <summary>Why the storyboard of a presentation just created could not be made, as the presentations list passes it on.</summary>
    [SupplyParameterFromQuery(Name = "storyboardError")] public string? StoryboardError { get; set; }

    [Inject] private IPresentationQueries Queries { get; set; } = null!;
    [Inject] private IPresentationCommands Commands { get; set; } = null!;
    [Inject] private IStoryboardQueries StoryboardQueries { get; set; } = null!;
    [Inject] private IStoryboardCommands StoryboardCommands { get; set; } = null!;
    [Inject] private IFileCommands FileCommands { get; set; } = null!;
    [Inject] private IErrorLogger Logger { get; set; } = null!;
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private IWorkspacePanelMemory PanelMemory { get; set; } = null!;
    [Inject] private IStoryboardChatContentSource ChatSource { get; set; } = null!;
    [Inject] private IServiceProvider Provider { get; set; } = null!;

    private PresentationSaveLoop? _loop;
    private bool _isLoading = true;
    private Guid? _loadedID;
    private IReadOnlyList<ProjectFileProblem> _problems = [];
    private IReadOnlyList<string> _nextPrompts = [];
    private string? _addStoryboardError;
    private bool _isAddingStoryboard;
    private StoryboardWorkspace? _workspace;
    private WorkspacePanelBinding _panels = null!;
    private PresentationChangeFollower _follower = null!;

    /// <summary>Which next step was picked and which drawn shots are held, kept while the tab is away.</summary>
    private readonly NextStepPlace _place = new();

    private Presentation Presentation => _loop!.Presentation;

    private IReadOnlyList<WorkspaceTab> Tabs =>
    [
        new(NextKey, "Next step", NextStepContent, QuickPrompts: _nextPrompts),
        new(BriefKey, "Brief", BriefContent),
        new(StepsKey, "Steps", StepsContent),
    ];

    /// <summary>Whether the media folder is chosen and there, which the next step asks for first.</summary>
    private bool HasFolder =>
        !string.IsNullOrWhiteSpace(Presentation.ContentRootPath) && PresentationFolders.Exists(Presentation.ContentRootPath);

    /// <summary>The storyboard's save status, unless the presentation's own last save failed.</summary>
    private StoryboardSaveStatus SaveStatusOf(StoryboardSaveStatus storyboard) =>
        _loop!.State == SaveState.Error ? new(SaveState.Error, null, _loop.ErrorText) : storyboard;

    private EventCallback<string> RevealCallback => RevealCallbacks.For(Provider, this);

    private StoryboardChatHost ChatHost => new("Presentation", Presentation._id);

    private static ShotReturn NextReturn => new(NextKey, "Next step");

    protected override void OnInitialized()
    {
        _panels = new WorkspacePanelBinding(PanelMemory);
        _follower = new PresentationChangeFollower(Provider, work => InvokeAsync(work), FollowOutsideChange, null, Logger);
    }

    protected override async Task OnParametersSetAsync()
    {
        if (_loadedID == ID)
        {
            return;
        }
        _loadedID = ID;
        _isLoading = true;
        await Leave();
        if (await Queries.ByID(ID) is { } presentation)
        {
            _loop = new PresentationSaveLoop(presentation, Commands, Logger, Time, work => InvokeAsync(work));
            _loop.StateChanged += OnSaveStateChanged;
            await ReadProblems();
        }
        _isLoading = false;
    }

    private void OnSaveStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>A save of this presentation made elsewhere is merged into the copy being edited here.</summary>
    private async Task FollowOutsideChange(Presentation changed)
    {
        if (changed._id != ID || _loop is not { } loop)
        {
            return;
        }
        await loop.FollowOutsideChange(() => Queries.ByID(ID));
        StateHasChanged();
    }

    private async Task ReadProblems()
    {
        if (Provider.GetService(typeof(IProjectFileProblemQueries)) is not IProjectFileProblemQueries queries)
        {
            return;
        }
        try
        {
            _problems = await queries.For(Presentation);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not read the presentation's project files.");
        }
    }

    /// <summary>Makes the storyboard a presentation without one is planned on.</summary>
    private async Task AddStoryboard()
    {
        _isAddingStoryboard = true;
        _addStoryboardError = null;
        try
        {
            var starter = new PresentationStartCommands(Commands, StoryboardQueries, StoryboardCommands, FileCommands, Logger,
                Provider.GetService(typeof(IProjectFolderCommands)) as IProjectFolderCommands);
            // The copy open here is the one given its storyboard, so the workspace opens on it.
            await starter.AddStoryboard(Presentation);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not make a presentation's storyboard.");
            _addStoryboardError = exception.Message;
        }
        finally
        {
            _isAddingStoryboard = false;
        }
    }

    private Task ShowTab(string key) => _workspace?.Handle.ShowTab(key) ?? Task.CompletedTask;

    private void PromptsChanged(IReadOnlyList<string> prompts) => _nextPrompts = prompts;

    /// <summary>Saves what is still waiting and lets go of the presentation open now.</summary>
    private async Task Leave()
    {
        if (_loop is not { } loop)
        {
            return;
        }
        _loop = null;
        _problems = [];
        loop.StateChanged -= OnSaveStateChanged;
        try
        {
            await loop.Flush();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not save a presentation while leaving it.");
        }
        loop.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        _follower?.Dispose();
        await Leave();
    }
}
