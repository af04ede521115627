using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The record a prompt is for, by kind and ID, with the name it is called by.</summary>
public sealed record PromptRecord(PromptRecordKind Kind, Guid RecordID, string Name);

/// <summary>The kinds of record a prompt can be for.</summary>
public enum PromptRecordKind
{
    /// <summary>A shot.</summary>
    Keyframe,

    /// <summary>A character's sheet.</summary>
    CharacterSheet,

    /// <summary>One outfit of a character.</summary>
    CharacterVariant,

    /// <summary>A location's backdrop.</summary>
    Location,

    /// <summary>One view of a location.</summary>
    LocationView,

    /// <summary>A prop.</summary>
    Prop,

    /// <summary>One state of a prop.</summary>
    PropState,
}

/// <summary>The records prompts are for.</summary>
public static class PromptRecords
{
    /// <summary>The record for a shot's prompts, called "shot" and its number.</summary>
    public static PromptRecord Shot(Keyframe shot) =>
        new(PromptRecordKind.Keyframe, shot._id, "shot " + shot.ShotName());

    /// <summary>
    /// The record whose slot a take target fills, or null once that record has left the
    /// storyboard, so a send for it is refused rather than filed under nothing.
    /// </summary>
    public static PromptRecord? Of(Storyboard storyboard, TakeTarget target)
    {
        var id = target.SubjectID;

        switch (target.Kind)
        {
            case TakeTargetKind.Keyframe or TakeTargetKind.KeyframeImage or TakeTargetKind.KeyframeVideo:
                return TakeTargets.KeyframeOf(storyboard, target) is { } shot ? Shot(shot) : null;

            case TakeTargetKind.Character:
                return storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == id) is { } sheet
                    ? new(PromptRecordKind.CharacterSheet, id, NameOr(sheet.Name, "the unnamed character"))
                    : null;

            case TakeTargetKind.Place:
                return storyboard.Locations.FirstOrDefault(location => location._id == id) is { } location
                    ? new(PromptRecordKind.Location, id, NameOr(location.Name, "the unnamed location"))
                    : null;

            case TakeTargetKind.Thing:
                return storyboard.Props.FirstOrDefault(prop => prop._id == id) is { } prop
                    ? new(PromptRecordKind.Prop, id, NameOr(prop.Name, "the unnamed prop"))
                    : null;

            case TakeTargetKind.Picture:
                // A picture is one part of a record: an outfit, a view or a state, named by the
                // part's own ID, so the part says which record it belongs to.
                foreach (var owner in storyboard.CharacterSheets)
                {
                    if (owner.Variants.FirstOrDefault(variant => variant._id == id) is { } variant)
                    {
                        return new(PromptRecordKind.CharacterVariant, id,
                            $"the {NameOr(variant.Outfit, "unnamed")} outfit of {NameOr(owner.Name, "the unnamed character")}");
                    }
                }

                foreach (var place in storyboard.Locations)
                {
                    if (place.Views.FirstOrDefault(view => view._id == id) is { } view)
                    {
                        return new(PromptRecordKind.LocationView, id,
                            $"the {NameOr(view.Name, "unnamed")} view of {NameOr(place.Name, "the unnamed location")}");
                    }
                }

                return TakeTargets.OwnerOfState(storyboard, id) is { } thing && TakeTargets.FindState(storyboard, id) is { } state
                    ? new(PromptRecordKind.PropState, id,
                        $"the {NameOr(state.Name, "unnamed")} state of {NameOr(thing.Name, "the unnamed prop")}")
                    : null;

            default:
                // A clip of the whole storyboard fills no record's slot, so no image prompt is filed under it.
                return null;
        }
    }

    /// <summary>The name as written, or the fallback where it is blank.</summary>
    private static string NameOr(string name, string fallback) =>
        string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
}
