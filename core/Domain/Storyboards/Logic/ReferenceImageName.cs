namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// An attached image as a prompt names it: its file name, never its folder, and the part it plays,
/// such as "style reference", so the image tool can tell the attached files apart.
/// </summary>
public sealed record ReferenceImageName(string FileName, string Label);
