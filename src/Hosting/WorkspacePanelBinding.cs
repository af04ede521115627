using TELTATRO.VideoProducerContext.Blick.State;

namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// The page's view of its panel memory: reads the remembered state once and writes every
/// change back to the memory.
/// </summary>
internal sealed class WorkspacePanelBinding
{
	private readonly IWorkspacePanelMemory _memory;
	private WorkspacePanelState _state;

	public WorkspacePanelBinding(IWorkspacePanelMemory memory)
	{
		_memory = memory;
		// The state is read only here. Later writes to the memory by other holders are not seen by
		// this instance.
		_state = memory.Recall();
	}

	public int MediaWidth => _state.MediaWidth;
	public int ChatWidth => _state.ChatWidth;
	public bool MediaCollapsed => _state.MediaCollapsed;
	public bool ChatCollapsed => _state.ChatCollapsed;

	/// <summary>
	/// Each setter writes a whole new state, so the memory always holds all four values together.
	/// </summary>
	public void SetMediaWidth(int width) => Remember(_state with { MediaWidth = width });
	public void SetChatWidth(int width) => Remember(_state with { ChatWidth = width });
	public void SetMediaCollapsed(bool isCollapsed) => Remember(_state with { MediaCollapsed = isCollapsed });
	public void SetChatCollapsed(bool isCollapsed) => Remember(_state with { ChatCollapsed = isCollapsed });

	private void Remember(WorkspacePanelState state)
	{
		_state = state;
		_memory.Remember(state);
	}
}

/// <summary>The record a page returns to on its next instance.</summary>
public sealed record WorkspacePanelState(int MediaWidth, int ChatWidth, bool MediaCollapsed, bool ChatCollapsed)
{
	/// <summary>
	/// Both panels start open at their default widths.
	/// </summary>
	public static WorkspacePanelState Default { get; } = new(
		WorkspaceLayout.DefaultMediaWidth,
		WorkspaceLayout.DefaultChatWidth,
		false,
		false);
}
