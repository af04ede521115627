using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Writes a shot's start image prompt: the base prompt, who and where the shot is, and the writer's
/// own words, so the picture is drawn with the same people, place and style as every other shot.
/// </summary>
public static class KeyframeImagePromptComposer
{
    /// <summary>
    /// The start image prompt: the base prompt word for word, with the shot's own shot type, angle,
    /// lighting and mood in place of the base prompt's where the shot, its view or its location sets
    /// them; who is on screen with their accents, the place with its colours, the props and what
    /// must never be shown of them, and the colour rule; the attached images by file name, in the
    /// order they are attached; the writer's words; and the project's extra lines, each block
    /// apart. Links to records that no longer exist are left out, and so are blank blocks.
    /// </summary>
    public static string Compose(Storyboard storyboard, Keyframe keyframe, IReadOnlyList<ReferenceImageName> names,
        IReadOnlyList<string>? extraPromptLines)
    {
        var blocks = new[]
        {
            BasePromptComposer.Compose(ForShot(storyboard, keyframe)),
            WhoAndWhere(storyboard, keyframe),
            Attached(names),
            keyframe.Prompt.Trim(),
            Lines((extraPromptLines ?? []).Select(line => line.Trim())),
        };

        return string.Join("\n\n", blocks.Where(block => block.Length > 0));
    }

    /// <summary>Who is on screen, where, and with what, each on its line.</summary>
    private static string WhoAndWhere(Storyboard storyboard, Keyframe keyframe)
    {
        var lines = new List<string>();

        if (keyframe.NoOneOnScreen)
        {
            lines.Add("No one on screen.");
        }
        else
        {
            var people = new List<string>();
            var accents = new List<string>();
            foreach (var link in keyframe.Characters)
            {
                if (storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == link.CharacterSheetID) is not { } sheet)
                {
                    continue;
                }

                var name = sheet.FriendlyID.Trim();
                var outfit = link.CharacterVariantID is { } variantID
                    ? sheet.Variants.FirstOrDefault(variant => variant._id == variantID)
                    : null;
                people.Add(outfit is null || string.IsNullOrWhiteSpace(outfit.Outfit)
                    ? name
                    : $"{name} in the {outfit.Outfit.Trim()} outfit");

                if (CharacterAccentSentence.Of(sheet.Accent, name) is { } accent)
                {
                    accents.Add(accent);
                }
            }

            if (people.Count > 0)
            {
                lines.Add("On screen: " + string.Join(", ", people) + ".");
            }

            lines.AddRange(accents);
        }

        if (keyframe.LocationID is { } locationID
            && storyboard.Locations.FirstOrDefault(location => location._id == locationID) is { } place)
        {
            lines.Add(KeyframeLocation.ViewOf(storyboard, keyframe) is { } view
                ? $"Place: {place.Name.Trim()} · {view.Name.Trim()}."
                : $"Place: {place.Name.Trim()}.");
            lines.Add(LocationPrompt.TintLine(place));
        }

        var props = new List<string>();
        var nevers = new List<string>();
        foreach (var link in keyframe.Props)
        {
            if (storyboard.Props.FirstOrDefault(prop => prop._id == link.PropID) is not { } prop)
            {
                continue;
            }

            var state = link.PropStateID is { } stateID
                ? prop.States.FirstOrDefault(candidate => candidate._id == stateID)
                : null;
            props.Add(state is null || string.IsNullOrWhiteSpace(state.Name)
                ? prop.Name.Trim()
                : $"{prop.Name.Trim()} ({state.Name.Trim()})");

            if (!string.IsNullOrWhiteSpace(prop.Never))
            {
                nevers.Add($"Never show of the {prop.Name.Trim()}: " + PromptSentences.EndSentence(prop.Never.Trim()));
            }
        }

        if (props.Count > 0)
        {
            lines.Add("Props: " + string.Join(", ", props) + ".");
        }

        lines.AddRange(nevers);
        lines.Add(ColourRules.LineFor(storyboard));

        return Lines(lines);
    }

    /// <summary>The attached images by file name with what each is, in the order they are attached; empty with none.</summary>
    private static string Attached(IReadOnlyList<ReferenceImageName> names) =>
        names.Count == 0
            ? ""
            : Lines(
            [
                "Attached images: " + string.Join(", ", names.Select(name => $"{name.FileName} ({name.Label})")) + ".",
                "Draw each person, the place and the drawing style as the attached images show them.",
            ]);

    /// <summary>
    /// The base prompt as this shot reads it: the shot's own shot type and angle where it sets
    /// them, and its own lighting and mood, else those of its view or location, in place of the
    /// base prompt's; everything else as the base prompt has it.
    /// </summary>
    private static BasePrompt ForShot(Storyboard storyboard, Keyframe keyframe)
    {
        var basePrompt = storyboard.BasePrompt;
        var look = KeyframeLook.Of(storyboard, keyframe);

        return new BasePrompt
        {
            Style = basePrompt.Style,
            Subject = basePrompt.Subject,
            Action = basePrompt.Action,
            Setting = basePrompt.Setting,
            Lighting = OwnOr(keyframe.Lighting, look.Lighting.Text),
            Mood = OwnOr(keyframe.Mood, look.Mood.Text),
            CameraControl = new CameraControl
            {
                ShotType = OwnOr(keyframe.ShotType, basePrompt.CameraControl.ShotType),
                Angle = OwnOr(keyframe.Angle, basePrompt.CameraControl.Angle),
                Movement = basePrompt.CameraControl.Movement,
                Lens = basePrompt.CameraControl.Lens,
            },
            Negative = basePrompt.Negative,
        };
    }

    /// <summary>The shot's own value where it is written, otherwise the one it follows.</summary>
    private static string OwnOr(string own, string followed) =>
        string.IsNullOrWhiteSpace(own) ? followed : own;

    /// <summary>The non-empty lines, one to a line.</summary>
    private static string Lines(IEnumerable<string> lines) =>
        string.Join("\n", lines.Where(line => line.Length > 0));
}
