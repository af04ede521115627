/*
 * Lets the user resize a pane by keyboard or by dragging, and hands every new width to the parent
 * through OnResize. The parent holds Width and Maximum and passes them back in as parameters. Keys
 * are handled here, while dragging and window measuring are wired to the script after the first
 * render. The script calls back into OnDragged and OnWindowMeasured, which run on the component's
 * dispatcher.
 */
namespace TELTATRO.VideoProducerContext.Blick.Workspace;

using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

/// <summary>
/// One splitter between two of the workspace's panes.
/// It can be dragged, or moved with the arrow keys, Home and End.
/// </summary>
public partial class PanelSplitter : ComponentBase, IDisposable
{
	public const int KeyStep = 16;

	[Parameter, EditorRequired] public string Side { get; set; } = "";
	[Parameter, EditorRequired] public string Label { get; set; } = "";
	[Parameter, EditorRequired] public string ControlsID { get; set; } = "";

	[Parameter] public int Width { get; set; }
	[Parameter] public int Maximum { get; set; }
	[Parameter] public EventCallback<int> OnResize { get; set; }
	[Parameter] public EventCallback<int> OnMaximum { get; set; }

	[Inject] private VideoProducerScript Script { get; set; } = default!;

	private ElementReference _handle;
	private DotNetObjectReference<PanelSplitter>? _selfReference;
	/// <summary>
	/// Sent to the script on the first render, so it must list the same keys OnKeyDown switches on.
	/// </summary>
	private static readonly string[] _handledKeys = ["ArrowLeft", "ArrowRight", "Home", "End"];

	/// <summary>
	/// The media pane's divider takes ArrowRight to grow; the other
	/// panes' dividers take ArrowLeft.
	/// </summary>
	private bool Grows(string key)
		=> Side == "media" ? key == "ArrowRight" : key == "ArrowLeft";

	private async Task OnKeyDown(KeyboardEventArgs e)
	{
		// With Width 300 on the media side, ArrowRight gives 316, but on any other side it gives
		// 284; End does nothing unless Maximum is positive.
		int? width = e.Key switch
		{
			"ArrowLeft" or "ArrowRight" => Width + (Grows(e.Key) ? KeyStep : -KeyStep),
			"Home" => WorkspaceLayout.MinimumPanelWidth,
			"End" when Maximum > 0 => Maximum,
			_ => null,
		};
		if (width is int setWidth && setWidth != Width)
		{
			await OnResize.InvokeAsync(setWidth);
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!firstRender)
		{
			return;
		}
		// Created before the script calls that receive it, and released in Dispose.
		_selfReference = DotNetObjectReference.Create(this);
		await Script.Invoke("preventDefaultKeys", _handle, _handledKeys);
		await Script.Invoke("panelSplitter", _handle, _selfReference, Side);
	}

	[JSInvokable]
	public Task OnDragged(int width, int maximum)
		=> InvokeAsync(async () =>
		{
			// The maximum goes out first, so the parent already holds it when the width arrives.
			if (maximum > 0)
			{
				await OnMaximum.InvokeAsync(maximum);
			}
			await OnResize.InvokeAsync(width);
		});

	[JSInvokable]
	public Task OnWindowMeasured(int maximum)
		=> InvokeAsync(() => maximum > 0 && maximum != Maximum
			? OnMaximum.InvokeAsync(maximum)
			: Task.CompletedTask);

	public void Dispose()
		=> _selfReference?.Dispose();
}
