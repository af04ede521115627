using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>Instructions ready to send to the chat about the work in hand, so a check is asked for in one step.</summary>
public static class PresentationQuickPrompts
{
    /// <summary>
    /// The chat's quick prompts while a shot is open: the check of its start image against the
    /// sheets, when there is one to ask for; none otherwise.
    /// </summary>
    public static IEnumerable<string> ForShot(Storyboard storyboard, Keyframe keyframe, IEnumerable<MediaItem> rows) =>
        CheckShotAgainstSheets(storyboard, keyframe, rows) is { } check ? [check] : [];

    /// <summary>
    /// The instruction to check the shot's start image against the sheets of the people on screen,
    /// each named with its file: their outfit's picture where one is picked and linked, otherwise
    /// their sheet. Null while there is nothing to check: the start image is not on disk, or no one
    /// on screen has a sheet on disk.
    /// </summary>
    public static string? CheckShotAgainstSheets(Storyboard storyboard, Keyframe keyframe, IEnumerable<MediaItem> rows)
    {
        var rowList = rows.ToList();
        if (keyframe.ImageMediaItemID is not { } imageID || ReferenceImageFiles.OnDisk(rowList, imageID) is not { } image)
        {
            return null;
        }

        var sheets = KeyframeReferenceImages.Of(storyboard, keyframe)
            .Where(reference => reference.Kind == PromptAttachmentKind.Character)
            .Select(reference => (reference.Label,
                Row: reference.MediaItemID is { } id ? ReferenceImageFiles.OnDisk(rowList, id) : null))
            .Where(sheet => sheet.Row is not null)
            .Select(sheet => $"{sheet.Label} ({ReferenceImageFiles.NameOf(sheet.Row!)})")
            .ToList();

        if (sheets.Count == 0)
        {
            return null;
        }

        return $"Check the start image of shot {keyframe.ShotName()} ({ReferenceImageFiles.NameOf(image)}) against "
            + (sheets.Count == 1 ? "the character sheet of " : "the character sheets of ")
            + string.Join(", ", sheets) + ". "
            + "For each person, say whether their face, hair, build, clothes and accent colour match their sheet, "
            + "and list what differs. Change nothing.";
    }
}
