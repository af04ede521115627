using System;

using Microsoft.AspNetCore.Components;

using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// Builds the callbacks that reveal a file in the host's file browser.
/// </summary>
public static class RevealCallbacks
{
	/// <summary>
	/// A callback that reveals a path through the host's file revealer, or none when the
	/// host provides none.
	/// </summary>
	public static EventCallback<string> For(IServiceProvider provider, object receiver)
	{
		// The default callback has no delegate, which lets a component tell that reveal is
		// unavailable.
		return provider.GetService(typeof(IFileRevealer)) is IFileRevealer revealer
			? EventCallback.Factory.Create<string>(receiver, revealer.Reveal)
			: default;
	}
}

/// <summary>
/// The host's refusal to reveal, for a component that must tell such a refusal from a
/// failed reveal rather than reporting it as the host's fault.
/// </summary>
public sealed class RevealNotShownException : InvalidOperationException
{
	/// <summary>
	/// A refusal's message is shown as it is. Any other failure is prefixed as a failed reveal.
	/// </summary>
	public static string Describe(Exception exception) => exception is RevealNotShownException
		? exception.Message
		: $"Could not show it in the file browser: {exception.Message}";

	public RevealNotShownException(string message) : base(message) { }
}
