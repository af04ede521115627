// Stand-in for the host's first-frame writer (TELTATRO.VideoProducerContext.Core.Media's
// IFirstFrameImageWriter): takes a video's first frame with ffmpeg, where ffmpeg runs on this
// computer, and stores it through the file store beside the video as "{name}-first-frame.png".
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Options;
using TELTATRO.FilesContext.Blick;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.Stubs.Services;

/// <summary>Writes a video's first frame as a PNG beside it, with ffmpeg.</summary>
public sealed class FfmpegFirstFrameImageWriter(IOptions<FileStoreOptions> options, IFileCommands files) : IFirstFrameImageWriter
{
    private readonly string _root = Path.GetFullPath(options.Value.Root);

    private readonly Lazy<bool> _isAvailable = new(FfmpegRuns);

    /// <summary>Whether ffmpeg runs here; asked once.</summary>
    public bool IsAvailable => _isAvailable.Value;

    /// <summary>
    /// Has ffmpeg decode the video's first frame to PNG and stores it at the frame's place beside
    /// the video, replacing a frame taken before.
    /// </summary>
    public async Task<FileEntry> Write(string videoRelativePath, CancellationToken token = default)
    {
        var start = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var argument in new[]
                 {
                     "-nostdin", "-v", "error", "-i", Path.Combine(_root, videoRelativePath),
                     "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "pipe:1",
                 })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var frame = new MemoryStream();
        try
        {
            // Both streams are read at once, so a full error pipe cannot stall the frame.
            var error = process.StandardError.ReadToEndAsync(token);
            await process.StandardOutput.BaseStream.CopyToAsync(frame, token);
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0 || frame.Length == 0)
            {
                throw new InvalidOperationException(
                    $"ffmpeg could not take the first frame of {videoRelativePath}: {(await error).Trim()}");
            }
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw;
        }

        frame.Position = 0;
        var framePath = FirstFrameFile.PathFor(videoRelativePath);
        var folderEnd = framePath.LastIndexOf('/') + 1;
        return await files.Upload(
            new FileUpload(framePath[..folderEnd].TrimEnd('/'), framePath[folderEnd..], frame, frame.Length), token);
    }

    private static bool FfmpegRuns()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            })!;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
