// Stand-in for the host's reading of a project's planning files: a host that keeps the storyboard
// and its cards as files names each one it could not read; this one reads the JSON files in the
// presentation's bin folder and names those that do not parse.
using System.Text.Json;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

namespace TELTATRO.Stubs.Services;

/// <summary>The JSON files in a presentation's bin folder that do not read.</summary>
public sealed class BinFileProblemReader(IFileQueries files, IFileLocalPaths paths) : IProjectFileProblemQueries
{
    public async Task<IReadOnlyList<ProjectFileProblem>> For(Presentation presentation)
    {
        var bin = PresentationBins.Folder(presentation.FolderName);
        var problems = new List<ProjectFileProblem>();
        foreach (var entry in await files.ListRecursive(bin))
        {
            if (!entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || !paths.TryFullPath(entry.RelativePath, out var fullPath)
                || Problem(await File.ReadAllTextAsync(fullPath)) is not { } message)
            {
                continue;
            }
            problems.Add(new ProjectFileProblem
            {
                File = entry.RelativePath[(bin.Length + 1)..],
                FileForPeople = entry.Name,
                Message = message,
            });
        }
        return problems;
    }

    /// <summary>Why the text does not read as JSON, or null where it does.</summary>
    private static string? Problem(string text)
    {
        if (text.Contains("<<<<<<<", StringComparison.Ordinal))
        {
            return "a git merge left conflict markers in it.";
        }
        try
        {
            using var document = JsonDocument.Parse(text);
            return null;
        }
        catch (JsonException exception)
        {
            return exception.Message;
        }
    }
}
