// Stand-in for the host's desktop file browser: a desktop host opens the computer's own file
// browser at the file; this one finds the file's full path under the files root and writes to the
// host's log the path it would show, refusing a path outside the root.
using Microsoft.Extensions.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Hosting;

namespace TELTATRO.Stubs.Services;

/// <summary>Logs the full path of each file or folder it is asked to show.</summary>
public sealed class LoggingFileRevealer(IFileLocalPaths paths, ILogger<LoggingFileRevealer> logger) : IFileRevealer
{
    public Task Reveal(string relativePath)
    {
        if (!paths.TryFullPath(relativePath, out var fullPath))
        {
            throw new RevealNotShownException($"{relativePath} is not in the files folder, so it is not shown.");
        }
        logger.LogInformation("The file browser would show {FullPath}.", fullPath);
        return Task.CompletedTask;
    }
}
