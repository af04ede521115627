using System;
using System.Threading.Tasks;

using Microsoft.JSInterop;

namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// How the page reaches its JavaScript: one module, imported once over JS interop from
/// this library's static content.
/// </summary>
public sealed class VideoProducerScript : IAsyncDisposable, IDisposable
{
	public const string ModulePath = "./_content/TELTATRO.VideoProducerContext.Blick/videoproducer.js";

	private readonly IJSRuntime _js;
	/// <summary>
	/// This holds the one import task. A null result or a fault is kept too, so the import is never
	/// retried for this instance.
	/// </summary>
	private Task<IJSObjectReference> _module;

	public VideoProducerScript(IJSRuntime js) => _js = js;

	/// <summary>
	/// False when the script is unavailable, so the caller falls back to what it would
	/// have done without it. The module is imported once and reused.
	/// </summary>
	public async Task<bool> Invoke(string identifier, params object[] args)
	{
		try
		{
			var module = await Module();

			// A null module means the import failed, so this reports false like any other
			// unavailable script.
			if (module is null)
			{
				return false;
			}

			await module.InvokeVoidAsync(identifier, args);

			return true;
		}
		// A missing or unreachable script reads as false rather than failing the caller.
		catch (Exception exception) when (IsScriptUnavailable(exception))
		{
			return false;
		}
	}

	public async Task<bool> InvokeBool(string identifier, params object[] arguments)
	{
		try
		{
			var module = await Module();

			if (module is null)
			{
				return false;
			}

			return await module.InvokeAsync<bool>(identifier, arguments);
		}
		catch (Exception exception) when (IsScriptUnavailable(exception))
		{
			return false;
		}
	}

	/// <summary>
	/// Moves focus to the element with this id where it is on the page, and says whether it was:
	/// false while the element is not rendered yet, so the caller can try again after a later
	/// render, and false where the script is unavailable.
	/// </summary>
	public Task<bool> MoveFocusToOptionalElement(string id) => InvokeBool("focusElementIfPresent", id);

	/// <summary>
	/// Blazor interop throws InvalidOperationException when script calls cannot be made yet, as
	/// during prerendering.
	/// </summary>
	private static bool IsScriptUnavailable(Exception exception) =>
		exception is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException
			or InvalidOperationException;

	/// <summary>
	/// The first call starts the import, and later calls await that same task.
	/// </summary>
	private Task<IJSObjectReference> Module() => _module ??= Import();

	private async Task<IJSObjectReference> Import()
	{
		// A module that cannot be loaded reads as null, so callers fall back.
		try
		{
			return await _js.InvokeAsync<IJSObjectReference>("import", ModulePath);
		}
		catch (JSException)
		{
			return null;
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>
	/// This starts the asynchronous disposal and does not wait for it to finish.
	/// </summary>
	public void Dispose() => DisposeAsync().AsTask();

	public async ValueTask DisposeAsync()
	{
		// If nothing was ever imported, there is nothing to release.
		if (_module is null)
		{
			return;
		}

		try
		{
			var module = await _module;

			if (module is not null)
			{
				await module.DisposeAsync();
			}
		}
		catch (JSDisconnectedException) { }
		catch (JSException) { }
		catch (ObjectDisposedException) { }
		catch (TaskCanceledException) { }
	}
}
