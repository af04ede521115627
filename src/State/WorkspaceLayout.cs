using System;

namespace TELTATRO.VideoProducerContext.Blick.State;

public sealed class WorkspaceLayout
{
	/// <summary>
	/// These are the values NarrowPane takes.
	/// </summary>
	public const string MediaPane = "media";
	public const string WorkPane = "work";
	public const string ChatPane = "chat";
	public const int DefaultMediaWidth = 280;
	public const int DefaultChatWidth = 760;
	public const int MinimumPanelWidth = 240;

	/// <summary>Whether each side panel is collapsed.</summary>
	public bool MediaCollapsed { get; set; }
	public bool ChatCollapsed { get; set; }

	/// <summary>
	/// The widest either panel may be, set from the viewport; zero leaves widths unclamped.
	/// </summary>
	public int MaximumPanelWidth { get; set; }

	/// <summary>
	/// The minimum wins over the maximum. With a maximum of 600, a width of 900 gives 600 and a
	/// width of 100 gives 240.
	/// </summary>
	public int EffectiveMediaWidth => Clamp(MediaWidth);
	public int EffectiveChatWidth => Clamp(ChatWidth);

	/// <summary>The width a panel may be shown at, capped below the viewport's fit.</summary>
	public int Clamp(int width) =>
		Math.Max(MinimumPanelWidth, MaximumPanelWidth > 0 ? Math.Min(width, MaximumPanelWidth) : width);

	/// <summary>The pane shown when the page is too narrow for all three together.</summary>
	public string NarrowPane { get; set; } = WorkPane;

	public int MediaWidth { get; set; } = DefaultMediaWidth;
	public int ChatWidth { get; set; } = DefaultChatWidth;
}
