using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Picture stamps: the texts a record's picture was made from, stamped on the record with the
/// picture, so that a text edited afterwards flags the picture as possibly out of date until
/// someone checks it or makes a new one.
/// </summary>
public static class PictureStamps
{
    /// <summary>
    /// Every record of the storyboard that can have a picture: the shots, each character and its
    /// outfits, each location and its views, each prop and its states, in that order.
    /// </summary>
    public static IReadOnlyList<PictureRecord> Of(Storyboard storyboard)
    {
        var records = new List<PictureRecord>();
        records.AddRange(storyboard.Keyframes.Select(Of));
        foreach (var sheet in storyboard.CharacterSheets)
        {
            records.Add(Of(sheet));
            records.AddRange(sheet.Variants.Select(variant => Of(sheet, variant)));
        }
        foreach (var location in storyboard.Locations)
        {
            records.Add(Of(location));
            records.AddRange(location.Views.Select(view => Of(location, view)));
        }
        foreach (var prop in storyboard.Props)
        {
            records.Add(Of(prop));
            records.AddRange(prop.States.Select(state => Of(prop, state)));
        }
        return records;
    }

    /// <summary>A shot's start image, made from the shot's prompt.</summary>
    public static PictureRecord Of(Keyframe shot) => new(
        shot._id,
        PictureRecordKind.Start,
        "Shot " + shot.ShotName(),
        () => shot.ImageMediaItemID,
        [new PictureText("prompt", "Prompt", () => shot.Prompt)],
        () => shot.PictureStamp,
        stamp => shot.PictureStamp = stamp);

    /// <summary>
    /// The records whose picture is flagged: their texts changed after the picture was stamped.
    /// </summary>
    public static IReadOnlyList<PictureRecord> Flagged(Storyboard storyboard) =>
        [.. Of(storyboard).Where(record => ChangeOf(record) is not null)];

    /// <summary>
    /// How the record's texts differ from its stamp, or null when they do not: also when it has no
    /// picture, or no stamp for the picture it has now, since then nothing says what the picture
    /// was made from.
    /// </summary>
    public static PictureChange? ChangeOf(PictureRecord record)
    {
        if (record.PictureID is not { } pictureID || record.Stamp is not { } stamp || stamp.MediaItemID != pictureID)
        {
            return null;
        }
        var fields = new List<PictureFieldChange>();
        foreach (var text in record.Texts)
        {
            // A field the stamp does not hold counts as empty when the picture was made.
            var was = stamp.Texts.FirstOrDefault(stamped => stamped.Field == text.Field)?.Text ?? "";
            var now = text.Now();
            if (was != now)
            {
                fields.Add(new PictureFieldChange(text.Field, text.Label, was, now));
            }
        }
        return fields.Count > 0 ? new PictureChange(fields) : null;
    }

    /// <summary>
    /// Stamps the record's texts as they are now as matching its picture, recording who did it and
    /// when. Reports whether the record changed, so the caller saves only then: a record without a
    /// picture, or one whose stamp already matches, is left as it is.
    /// </summary>
    public static bool Confirm(PictureRecord record, IPictureChangeSource source, DateTimeOffset time)
    {
        if (record.PictureID is not { } pictureID)
        {
            return false;
        }
        if (record.Stamp is { } stamp && stamp.MediaItemID == pictureID && ChangeOf(record) is null)
        {
            return false;
        }
        // A new stamp rather than an edit of the old one, since a copied record (a shot's draft)
        // shares its stamp with the original until it is saved.
        record.Stamp = new PictureStamp
        {
            MediaItemID = pictureID,
            Texts = TextsNow(record),
            StampedBy = source.Name,
            StampedAt = time,
        };
        return true;
    }

    /// <summary>
    /// Stamps each record whose picture is now <paramref name="mediaItemID"/>, and that has no
    /// stamp for it yet, with its texts as they are now: the texts the picture was made from. Run
    /// as a picture is linked to a record's slot, so a text edited afterwards flags the picture. A
    /// record already stamped for this picture keeps its stamp, so linking the same picture again
    /// does not clear a flag. Who linked it and when are not known here, so those stay empty.
    /// </summary>
    public static void StampLinked(Storyboard storyboard, Guid mediaItemID)
    {
        foreach (var record in Of(storyboard))
        {
            StampLinked(record, mediaItemID);
        }
    }

    /// <summary>
    /// Stamps one record as <see cref="StampLinked(Storyboard, Guid)"/> does, such as a shot's copy
    /// before it is written, so the stamp goes in the save that links the picture.
    /// </summary>
    public static void StampLinked(PictureRecord record, Guid mediaItemID)
    {
        if (record.PictureID == mediaItemID && record.Stamp?.MediaItemID != mediaItemID)
        {
            record.Stamp = new PictureStamp { MediaItemID = mediaItemID, Texts = TextsNow(record) };
        }
    }

    private static List<PictureStampText> TextsNow(PictureRecord record) =>
        [.. record.Texts.Select(text => new PictureStampText { Field = text.Field, Text = text.Now() })];

    private static PictureRecord Of(CharacterSheet sheet) => new(
        sheet._id,
        PictureRecordKind.CharacterSheet,
        CharacterName(sheet),
        () => sheet.ReferenceMediaItemID,
        [new PictureText("look", "Look", () => sheet.Look)],
        () => sheet.PictureStamp,
        stamp => sheet.PictureStamp = stamp);

    private static PictureRecord Of(CharacterSheet sheet, CharacterVariant variant) => new(
        variant._id,
        PictureRecordKind.Outfit,
        CharacterName(sheet) + ", " + (string.IsNullOrWhiteSpace(variant.Outfit) ? "unnamed outfit" : variant.Outfit.Trim()),
        () => variant.MediaItemID,
        [new PictureText("outfit", "Outfit", () => variant.Outfit)],
        () => variant.PictureStamp,
        stamp => variant.PictureStamp = stamp);

    private static PictureRecord Of(Location location) => new(
        location._id,
        PictureRecordKind.Place,
        LocationName(location),
        () => location.ReferenceMediaItemID,
        [new PictureText("prompt", "Backdrop prompt", () => location.BackdropPrompt)],
        () => location.PictureStamp,
        stamp => location.PictureStamp = stamp);

    private static PictureRecord Of(Location location, LocationView view) => new(
        view._id,
        PictureRecordKind.PlaceView,
        LocationName(location) + " · " + (string.IsNullOrWhiteSpace(view.Name) ? "Unnamed view" : view.Name.Trim()),
        () => view.MediaItemID,
        [new PictureText("prompt", "What changes", () => view.Prompt)],
        () => view.PictureStamp,
        stamp => view.PictureStamp = stamp);

    private static PictureRecord Of(Prop prop) => new(
        prop._id,
        PictureRecordKind.Prop,
        PropName(prop),
        () => prop.ReferenceMediaItemID,
        [
            new PictureText("look", "Look", () => prop.Look),
            new PictureText("size", "Size", () => prop.Size),
            new PictureText("prompt", "Prop prompt", () => prop.PropPrompt),
        ],
        () => prop.PictureStamp,
        stamp => prop.PictureStamp = stamp);

    private static PictureRecord Of(Prop prop, PropState state) => new(
        state._id,
        PictureRecordKind.PropState,
        PropName(prop) + " · " + (string.IsNullOrWhiteSpace(state.Name) ? "Unnamed state" : state.Name.Trim()),
        () => state.MediaItemID,
        [new PictureText("prompt", "What changes", () => state.Prompt)],
        () => state.PictureStamp,
        stamp => state.PictureStamp = stamp);

    // The names follow the ones the editors show, with the same words for a blank name.
    private static string CharacterName(CharacterSheet sheet) =>
        string.IsNullOrWhiteSpace(sheet.Name) ? "Unnamed character" : sheet.Name.Trim();

    private static string LocationName(Location location) =>
        string.IsNullOrWhiteSpace(location.Name) ? "Unnamed location" : location.Name.Trim();

    private static string PropName(Prop prop) =>
        string.IsNullOrWhiteSpace(prop.Name) ? "Unnamed prop" : prop.Name.Trim();
}
