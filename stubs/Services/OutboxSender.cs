// Stand-in for the host's image and clip generator behind "Send to …": no generator can be had
// here, so it accepts each send and writes what was sent (the prompt, its attachments and the file
// name the take is to be saved as) as a JSON file in an outbox folder under the data folder.
using System.Text.Json;
using Microsoft.Extensions.Options;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;

namespace TELTATRO.Stubs.Services;

/// <summary>Writes every send to the outbox folder.</summary>
public sealed class OutboxSender(IOptions<HostDataOptions> options, TimeProvider time) : IImagePromptSender, IClipPromptSender
{
    private readonly string _outbox = Path.Combine(Path.GetFullPath(options.Value.DataFolder), "outbox");

    public string ShortName => "Outbox";

    public string AgentName => "the outbox folder";

    public bool CanSend => true;

    public bool CanSendClip => true;

    public string? ClipDisabledReason => null;

    public event Action? CanSendChanged { add { } remove { } }

    public event Action? CanSendClipChanged { add { } remove { } }

    public Task Send(ImagePromptSend send) => Write(send.SaveAs, send);

    public Task Send(ClipPromptSend send) => Write(send.SaveAs, send);

    private async Task Write<T>(string saveAs, T send) where T : class
    {
        Directory.CreateDirectory(_outbox);
        var name = $"{time.GetUtcNow():yyyyMMdd-HHmmssfff}-{Path.GetFileNameWithoutExtension(saveAs)}.json";
        await File.WriteAllTextAsync(Path.Combine(_outbox, name), JsonSerializer.Serialize(send, JsonRecords<T>.Options));
    }
}
