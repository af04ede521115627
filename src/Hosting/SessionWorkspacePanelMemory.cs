namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// Keeps the workspace panel state for as long as this service instance lives.
/// </summary>
public sealed class SessionWorkspacePanelMemory : IWorkspacePanelMemory
{
	/// <summary>
	/// This starts from the defaults and is shared by everything that resolves this same instance.
	/// </summary>
	private WorkspacePanelState _state = WorkspacePanelState.Default;

	public WorkspacePanelState Recall() => _state;

	public void Remember(WorkspacePanelState state) => _state = state;
}
