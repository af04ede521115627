// Stand-in for the host's prompt-file writer (TELTATRO.VideoProducerContext.Core.Media's
// IPromptFileWriter): writes a prompt as a text file into the "prompts" folder of the storyboard's
// bin folder through the file store, keeping a file already there unless asked to overwrite it.
using System.Text;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.Stubs.Services;

/// <summary>Writes prompt files into a storyboard's prompts folder.</summary>
public sealed class FileStorePromptFileWriter(IStoryboardQueries storyboards, IFileQueries fileQueries,
    IFileCommands fileCommands) : IPromptFileWriter
{
    /// <summary>The folder, inside the bin folder, prompt files are written to.</summary>
    private const string PromptsFolder = "prompts";

    /// <summary>
    /// Writes the content as UTF-8 text under the file name. A file already there is kept and
    /// reported unless <paramref name="overwrite"/> is set.
    /// </summary>
    public async Task<PromptFileResult> Write(Guid storyboardID, string fileName, string content, bool overwrite,
        CancellationToken token = default)
    {
        var storyboard = await storyboards.ByID(storyboardID, token)
            ?? throw new InvalidOperationException($"There is no storyboard {storyboardID} to write {fileName} for.");

        var folder = TakeFileNames.StorePath(storyboard, PromptsFolder);
        var relativePath = folder + "/" + fileName;
        var files = await fileQueries.ListRecursive(folder, token);
        var exists = files.Any(file => file.RelativePath == relativePath);

        if (exists && !overwrite)
        {
            return new PromptFileResult { RelativePath = relativePath, AlreadyExists = true, WasWritten = false };
        }

        var bytes = Encoding.UTF8.GetBytes(content);
        using var stream = new MemoryStream(bytes);
        var written = await fileCommands.Upload(new FileUpload(folder, fileName, stream, bytes.Length), token);

        return new PromptFileResult { RelativePath = written.RelativePath, AlreadyExists = exists, WasWritten = true };
    }
}
