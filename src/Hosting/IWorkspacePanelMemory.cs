namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>Where the workspace's panel widths and collapsed panels are kept between pages.</summary>
public interface IWorkspacePanelMemory
{
    WorkspacePanelState Recall();

    void Remember(WorkspacePanelState state);
}
