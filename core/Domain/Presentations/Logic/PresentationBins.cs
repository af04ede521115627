namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>Where a presentation's files are kept under the files root.</summary>
public static class PresentationBins
{
    /// <summary>The folder all presentations' bin folders sit in.</summary>
    public const string Root = "presentations";

    /// <summary>The relative path of a presentation's bin folder, named by its folder name.</summary>
    public static string Folder(string folderName) => $"{Root}/{folderName.Trim()}";
}
