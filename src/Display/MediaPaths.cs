using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// Turns the container path stored in the database into the path a person can act on.
/// MediaDisplayPath uses this as its fallback when no recognized local-folder mount matches.
/// </summary>
/// <remarks>
/// <para>
/// In the container the source files are mounted read-only and the outputs inside the container's writable
/// layer, so the stored "/bin/files/source/assets" is a path on the dev's machine, not in the
/// container. The app cannot open it, and a markdown link to it does not even survive rendering. When no
/// recognized mount matches, the full path stays and the tile shows that readable path.
/// </para>
/// <para>
/// A tool such as VfxRnD is the reason to turn it into a working-directory-relative path rather than a longer
/// absolute one. The same files are mounted at /app/presentations
/// here and work/presentations there, so "presentations/&lt;id&gt;/source/..." names the same file from
/// both sides.
/// </para>
/// </remarks>
public static class MediaPaths
{
    /// <summary>
    /// The complete local-folder path when a path service can resolve it, else the stored relative path.
    /// Calling it again on its result leaves it unchanged, so the card's title and its on-disk tooltip can both
    /// come through here.
    /// </summary>
    /// <remarks>
    /// Idempotent because a full path starts with "C:\", so it no longer matches any mount and comes back
    /// unchanged. UIMediaPaths.LocalFolderPathOf calls this on a result that is often already complete.
    /// </remarks>
    public static string DisplayPathOf(IServiceProvider provider, string relativePath)
    {
        // With no IFileLocalPaths registered, or when TryFullPath fails, the stored path comes
        // back as it was.
        return provider.GetService(typeof(IFileLocalPaths)) is IFileLocalPaths paths
               && paths.TryFullPath(relativePath, out var displayPath)
            ? displayPath
            : relativePath;
    }

    /// <summary>
    /// The file name written into the prompt. The name is the whole of what VfxRnD's attach_image needs:
    /// its lookup is a recursive search for that exact name under the document's folder, so no folder
    /// has to accompany it, and it must not, since the move locks the image the instant it returns.
    /// </summary>
    public static string FileNameOf(string relativePath)
    {
        // Only '/' counts as a separator. "assets/a/IMG_1.jpg" gives "IMG_1.jpg", a path with no
        // '/' comes back whole, and a trailing '/' gives "".
        var slash = relativePath.LastIndexOf('/');

        return slash < 0 ? relativePath : relativePath[(slash + 1)..];
    }

    /// <summary>
    /// A file's path relative to the Docker app's working directory (/app in the locked-down image), in
    /// Windows form and with no leading slash, which is the convention VfxRnD's storyboard agent reads
    /// every file under: its snippets are "storyboards/...", "images/keyframes/...", "audio/...", and its
    /// cd is refused outside the sandbox root, so the same files have to be named relative to that root.
    /// A name that already has the form is its own path from there
    /// ("assets/technician_work/IMG_9135.jpg", "storyboards/technician_work_consumer_mixed.md").
    /// </summary>
    /// <remarks>
    /// Mechanical. attach_image demands that an image sit under
    /// its document's images/ folder, so the path is computed rather than suggested and nobody re-types it.
    /// <para>
    /// <paramref name="binFolder"/> is the "/bin/files/" the stored path begins with, which in
    /// the container is the mount that appears to the app as its working directory. A path that is not under
    /// the mount is returned as it was stored, rather than being promised a relative path it does not have.
    /// </para>
    /// </remarks>
    public static string ToWorkingDirectoryPath(string relativePath, string binFolder)
    {
        // Trimming then adding one '/' makes "/bin/files" and "/bin/files/" both give
        // "/bin/files/". An empty binFolder would give "/", which the length check below excludes.
        var mount = binFolder.TrimEnd('/') + '/';

        // The prefix match ignores case. "/bin/files/assets/a.jpg" with "/bin/files/" leaves
        // "assets/a.jpg".
        var fromMount = binFolder.Length > 0 && relativePath.StartsWith(mount, StringComparison.OrdinalIgnoreCase)
            ? relativePath[mount.Length..]
            : relativePath;

        // Separators are swapped whether or not the mount matched, so "assets/a.jpg" becomes
        // "assets\a.jpg".
        return fromMount.Replace('/', '\\');
    }
}
