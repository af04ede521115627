// Stand-in for the host's folder picker: a desktop host opens the computer's own picker; this one
// answers with the folder a host setting names, and is not available while that setting is empty.
using Microsoft.Extensions.Options;
using TELTATRO.VideoProducerContext.Blick.Hosting;

namespace TELTATRO.Stubs.Services;

/// <summary>The setting that names the folder the chooser answers with.</summary>
public sealed class FolderChooserOptions
{
    public string? Folder { get; set; }
}

/// <summary>Picks the folder named by <see cref="FolderChooserOptions.Folder"/>.</summary>
public sealed class SettingFolderChooser(IOptions<FolderChooserOptions> options) : IFolderChooser
{
    public bool IsAvailable => !string.IsNullOrWhiteSpace(options.Value.Folder);

    public Task<string?> PickFolder(string? startIn, CancellationToken token = default) =>
        Task.FromResult(IsAvailable ? Path.GetFullPath(options.Value.Folder!) : null);
}
