namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>
/// The computer's own folder picker, where the host can open one for this page. Without it,
/// folders are typed.
/// </summary>
public interface IFolderChooser
{
    /// <summary>Whether the picker can open now.</summary>
    bool IsAvailable { get; }

    /// <summary>The folder the person picked, starting in <paramref name="startIn"/>, or null when they dismissed it.</summary>
    Task<string?> PickFolder(string? startIn, CancellationToken token = default);
}
