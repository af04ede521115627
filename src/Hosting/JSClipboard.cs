using System;
using System.Threading.Tasks;

namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// Copies text to the clipboard through the page's script module.
/// </summary>
public sealed class JSClipboard : IClipboard
{
	private readonly VideoProducerScript _script;

	public JSClipboard(VideoProducerScript script) => _script = script;

	public async Task Copy(string text)
	{
		// An unavailable script also returns false, so a copy that is refused and one that never
		// ran both throw.
		if (await _script.InvokeBool("copyText", text) is false)
		{
			throw new InvalidOperationException("The clipboard did not accept the text.");
		}
	}
}
