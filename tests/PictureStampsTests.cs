/*
 * Exercises PictureStamps on one in-memory storyboard holding a lamp prop with a Broken state,
 * with no rendering or services involved. Link writes the lamp's slot and then calls StampLinked,
 * which records the record's texts as they read at that moment. ChangeOf later compares the
 * current texts with that stamp, and Flagged lists the records whose comparison finds changes.
 * Confirm restamps with the present texts, and TakeTargets.SetLinked is checked to stamp in the
 * same call that writes the slot. xUnit builds a new instance for each test, so edits to the
 * storyboard do not carry over between tests.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// Picture stamps: a picture linked to a record is stamped with the record's texts, an edit of
/// those texts afterwards flags it, and a confirm or a new picture clears the flag.
/// </summary>
public sealed class PictureStampsTests
{
    /// <summary>
    /// Fixed time handed to Confirm, so the stamp's time can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The lamp's texts here are the starting values that a link captures.
    /// </summary>
    private readonly Storyboard _storyboard = new()
    {
        Props =
        [
            new Prop
            {
                Name = "Lamp",
                Look = "Brass, green shade",
                Size = "Knee high",
                PropPrompt = "A brass desk lamp",
                States = [new PropState { Name = "Broken", Prompt = "The shade cracked" }],
            },
        ],
    };

    private Prop Lamp => _storyboard.Props.Single();

    /// <summary>
    /// Picks the lamp's record out of everything PictureStamps lists; Single throws if the lamp
    /// were listed zero or several times.
    /// </summary>
    private PictureRecord LampRecord => PictureStamps.Of(_storyboard).Single(record => record.ID == Lamp._id);

    /// <summary>
    /// The tests use only the row's fresh id; the path just names the take.
    /// </summary>
    private static MediaItem Picture(string name) => new() { RelativePath = "p/generated/" + name, Kind = FileKind.Image };

    /// <summary>
    /// Links a picture to the lamp's slot as the link and pick paths do: the slot is written and the
    /// records showing the picture are stamped in the same change.
    /// </summary>
    private void Link(MediaItem picture)
    {
        // The slot is written before stamping, so StampLinked finds the lamp's record showing this
        // picture.
        Lamp.ReferenceMediaItemID = picture._id;
        PictureStamps.StampLinked(_storyboard, picture._id);
    }

    [Fact]
    public void ListsEveryRecordThatCanHaveAPictureInOrderByTheNameTheStoryboardShows()
    {
        _storyboard.Keyframes = [new Keyframe { Sequence = 3 }];
        _storyboard.CharacterSheets = [new CharacterSheet { Variants = [new CharacterVariant { Outfit = " Hi-vis " }] }];
        _storyboard.Locations = [new Location { Name = "Yard", Views = [new LocationView()] }];

        // Records come in a fixed kind order: shot start, character sheet, outfit, place, place
        // view, prop, prop state. Missing names read as Unnamed character or Unnamed view, the
        // outfit is trimmed and joined to its character with a comma, views and states are joined
        // to their parent with ·, and a shot is named from its sequence.
        Assert.Equal(
            [
                (PictureRecordKind.Start, "Shot 3"),
                (PictureRecordKind.CharacterSheet, "Unnamed character"),
                (PictureRecordKind.Outfit, "Unnamed character, Hi-vis"),
                (PictureRecordKind.Place, "Yard"),
                (PictureRecordKind.PlaceView, "Yard · Unnamed view"),
                (PictureRecordKind.Prop, "Lamp"),
                (PictureRecordKind.PropState, "Lamp · Broken"),
            ],
            PictureStamps.Of(_storyboard).Select(record => (record.Kind, record.Label)));
    }

    [Fact]
    public void FlagsALinkedPictureOnceTheTextsItWasMadeFromChange()
    {
        // A picture put in the slot without a link has no stamp, so nothing says what it was made from.
        Lamp.ReferenceMediaItemID = Picture("prop-lamp-take-1.png")._id;
        // This edit comes before any stamp exists, so ChangeOf has nothing to compare it with.
        Lamp.Size = "Waist high";
        Assert.Null(PictureStamps.ChangeOf(LampRecord));

        // Linking captures the texts as they read now, including the size just edited, so the
        // record starts out unflagged.
        Link(Picture("prop-lamp-take-2.png"));
        Assert.Null(PictureStamps.ChangeOf(LampRecord));
        Assert.Empty(PictureStamps.Flagged(_storyboard));

        Lamp.PropPrompt = "A brass desk lamp, lit";
        Lamp.Size = "Knee high, on a desk";

        // Each change gives the field key, its label, the stamped text and the current text. Size
        // is listed before prompt although prompt was edited first, so the order follows the
        // fields, not the edits.
        var change = PictureStamps.ChangeOf(LampRecord)!;
        Assert.Equal(
            [
                new PictureFieldChange("size", "Size", "Waist high", "Knee high, on a desk"),
                new PictureFieldChange("prompt", "Prop prompt", "A brass desk lamp", "A brass desk lamp, lit"),
            ],
            change.Fields);
        Assert.Equal(Lamp._id, Assert.Single(PictureStamps.Flagged(_storyboard)).ID);

        // Putting size back to its stamped text removes it from the change, which leaves only the
        // prompt.
        Lamp.Size = "Waist high";
        Assert.Equal("prompt", Assert.Single(PictureStamps.ChangeOf(LampRecord)!.Fields).Field);
    }

    [Fact]
    public void LinkingStampsOnlyTheRecordsShowingThePictureAndKeepsAStampAlreadyForIt()
    {
        var broken = Lamp.States.Single();
        // The state's slot is filled directly, without a link, so the state has no stamp.
        broken.MediaItemID = Picture("prop-lamp-broken-take-1.png")._id;
        var picture = Picture("prop-lamp-take-1.png");

        Link(picture);
        broken.Prompt = "The shade gone";
        // The lamp's link stamps only records showing that picture, and the state shows another,
        // so the state stays unstamped and unflagged after its prompt changes.
        Assert.Null(broken.PictureStamp);
        Assert.Empty(PictureStamps.Flagged(_storyboard).Where(record => record.ID == broken._id));

        // Linking the same picture again does not take the edit as what it was made from.
        Lamp.Look = "Chrome, green shade";
        Link(picture);
        // Only look shows as changed, which means the second link kept the first stamp instead of
        // capturing the edited look.
        Assert.Equal("look", Assert.Single(PictureStamps.ChangeOf(LampRecord)!.Fields).Field);
    }

    [Fact]
    public void ANewPictureIsComparedWithTheTextsAsTheyReadWhenItWasLinked()
    {
        Link(Picture("prop-lamp-take-1.png"));
        Lamp.Look = "Chrome, green shade";

        // A different picture replaces the stamp with the texts as they read at this link, so the
        // earlier look edit no longer flags the record.
        Link(Picture("prop-lamp-take-2.png"));
        Assert.Null(PictureStamps.ChangeOf(LampRecord));

        Lamp.Look = "Chrome, red shade";
        // Was holds the look as it read at the second link, not the lamp's original look.
        Assert.Equal("Chrome, green shade", Assert.Single(PictureStamps.ChangeOf(LampRecord)!.Fields).Was);
    }

    [Fact]
    public void ConfirmStampsTheTextsAsTheyAreNowAndSaysWhetherThatChangedTheRecord()
    {
        var source = PictureChangeSource.Screen;
        // With no picture in the slot, Confirm has nothing to stamp, returns false and leaves the
        // stamp null.
        Assert.False(PictureStamps.Confirm(LampRecord, source, Now));
        Assert.Null(Lamp.PictureStamp);

        var picture = Picture("prop-lamp-take-1.png");
        Link(picture);
        // Right after a link the texts equal the stamp, so confirming changes nothing and returns
        // false.
        Assert.False(PictureStamps.Confirm(LampRecord, source, Now));

        Lamp.Look = "Chrome, green shade";
        // After an edit, Confirm restamps and returns true; the new stamp keeps the linked
        // picture's id and records the source's name and the given time.
        Assert.True(PictureStamps.Confirm(LampRecord, source, Now));

        Assert.Null(PictureStamps.ChangeOf(LampRecord));
        Assert.Equal(picture._id, Lamp.PictureStamp!.MediaItemID);
        Assert.Equal("Chrome, green shade", Lamp.PictureStamp.Texts.Single(text => text.Field == "look").Text);
        Assert.Equal(("Screen", Now), (Lamp.PictureStamp.StampedBy, Lamp.PictureStamp.StampedAt));
    }

    [Fact]
    public void LinkingATakeToItsSlotStampsTheRecordInTheSameChange()
    {
        var picture = Picture("prop-lamp-take-1.png");

        // One call both writes the prop's slot and stamps it, so no separate StampLinked is
        // needed.
        TakeTargets.SetLinked(_storyboard, new TakeTarget(TakeTargetKind.Prop, Lamp._id), picture._id);

        Assert.Equal(picture._id, Lamp.PictureStamp!.MediaItemID);
        Lamp.Look = "Chrome, green shade";
        Assert.Equal("look", Assert.Single(PictureStamps.ChangeOf(LampRecord)!.Fields).Field);
    }
}
