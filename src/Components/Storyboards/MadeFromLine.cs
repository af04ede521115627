using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// What one keyframe's made-from line is made of - its wording and the source
/// image shown beside it.
/// </summary>
/// <param name="State">Which kind of line this is.</param>
/// <param name="SourceName">The source's own name - a shot's name, an
/// image's file name.</param>
/// <param name="Change">The one-line change, trimmed, or empty.</param>
/// <param name="SourceShot">The source shot when the source is a shot - the one
/// to jump to (null for an image source).</param>
/// <param name="SourceImage">The source's start image when it has one on disk (null when not).</param>
/// <param name="HasImageNow">Whether the keyframe has a usable image now.</param>
public sealed record MadeFromLine(MadeFromLineState State, string SourceName, string Change,
    Keyframe? SourceShot, MediaItem? SourceImage, bool HasImageNow)
{
    /// <summary>The shown stand-in for a source shot that no longer exists.</summary>
    public const string DeletedShotName = "a shot that was deleted";

    /// <summary>The shown stand-in for a source image that no longer exists.</summary>
    public const string DeletedImageName = "an image that was deleted";

    /// <summary>
    /// What line this shot gets, and every name and piece the line needs - null
    /// when the shot has nothing to say.
    /// </summary>
    public static MadeFromLine? Of(Storyboard storyboard, Keyframe keyframe, IReadOnlyDictionary<Guid, MediaItem> mediaByID)
    {
        // State None means the shot has no made-from line at all, and the result is null.
        var state = MadeFromState.Of(storyboard, keyframe, mediaByID.Values);
        if (state == MadeFromStateKind.None)
        {
            return null;
        }
        // THE SOURCE, for the naming AND the jump.
        var sourceShot = KeyframeMadeFrom.SourceShotOf(storyboard, keyframe);
        // Its image: the shot's own source image first, else the source shot's
        // image - and only a file that is not missing.
        var sourceImageID = keyframe.MadeFromMediaItemID ?? sourceShot?.ImageMediaItemID;
        // The shot's own MadeFromMediaItemID wins even when its file is missing. In that case the
        // result is null, with no fall back to the source shot's image, because ?? chooses between
        // IDs and not between files.
        var sourceImage = sourceImageID is Guid sid && mediaByID.TryGetValue(sid, out var found) && !found.IsMissing ? found : null;
        // Whether the keyframe has an image now - a missing file does not count.
        var imageID = keyframe.ImageMediaItemID;
        // False when there is no image ID, when the ID is not in mediaByID, or when its file is
        // missing.
        var hasImageNow = imageID is Guid id && mediaByID.TryGetValue(id, out var image) && !image.IsMissing;
        var name = NameOf(keyframe, sourceShot, mediaByID);
        // A change of only spaces trims to empty, so Text shows no " · " separator.
        var change = keyframe.ChangeFromSource.Trim();
        // Any state not listed here, including ones added later, is shown as SourceGone.
        return new MadeFromLine(
            state switch
            {
                MadeFromStateKind.NotMade => MadeFromLineState.NotMade,
                MadeFromStateKind.Current => MadeFromLineState.Current,
                MadeFromStateKind.SourceReplaced => MadeFromLineState.SourceReplaced,
                MadeFromStateKind.NoSource => MadeFromLineState.MakeSourceFirst,
                _ => MadeFromLineState.SourceGone,
            },
            name,
            change,
            sourceShot,
            sourceImage,
            hasImageNow);
    }

    /// <summary>
    /// The name said for the source.
    /// </summary>
    private static string NameOf(Keyframe keyframe, Keyframe? sourceShot, IReadOnlyDictionary<Guid, MediaItem> mediaByID)
    {
        // The order is: a live source shot, then a shot reference that no longer resolves, then
        // the image. An image that is in mediaByID but marked missing still gives its file name.
        // Only an ID that is absent from mediaByID, or no image ID at all, gets DeletedImageName.
        if (sourceShot is not null)
        {
            return sourceShot.ShotName();
        }
        // A source shot that is gone gets its own wording rather than a blank.
        if (keyframe.MadeFromKeyframeID is not null)
        {
            // MadeFromKeyframeID is set, but SourceShotOf found no shot for it.
            return DeletedShotName;
        }
        // ...else the referenced image's own file name, or its stand-in when
        // the image is gone.
        return keyframe.MadeFromMediaItemID is Guid imageID && mediaByID.TryGetValue(imageID, out var sourceImage)
            ? MediaPaths.FileNameOf(sourceImage.RelativePath)
            : DeletedImageName;
    }

    /// <summary>Whether the source is a shot to jump to.</summary>
    public bool IsShotSource => SourceShot is not null;

    /// <summary>The line without its change - for the card's mark text, which
    /// says the change in its own paragraph.</summary>
    public string Lead => State is MadeFromLineState.NotMade or MadeFromLineState.MakeSourceFirst
        ? "To be made from " + SourceName
        : "Made from " + SourceName;

    /// <summary>The wording (the grid cell's line): the lead, then the change.</summary>
    public string Text => Change.Length == 0 ? Lead : Lead + " · " + Change;

    /// <summary>The card's line: the plain wording, except a replaced source
    /// ("possibly out of date"), a gone source, and a source that has to be
    /// made first, which each say so.</summary>
    public string CardText => State switch
    {
        MadeFromLineState.SourceReplaced => "Made from " + SourceName + " · possibly out of date",
        MadeFromLineState.SourceGone => "Source is gone",
        MadeFromLineState.MakeSourceFirst => "Make " + SourceName + " first",
        _ => Text,
    };

    /// <summary>Whether the card's line has a mark at all: "Made from" and
    /// "To be made from" stamp no mark; a replaced source, a source to make
    /// first and a gone source do.</summary>
    public bool HasMark => State is MadeFromLineState.SourceReplaced or
        MadeFromLineState.MakeSourceFirst or
        MadeFromLineState.SourceGone;

    /// <summary>The mark's code, one per state.</summary>
    public string Marker => State switch
    {
        MadeFromLineState.NotMade => "not-made",
        MadeFromLineState.Current => "current",
        MadeFromLineState.SourceReplaced => "source-replaced",
        MadeFromLineState.MakeSourceFirst => "make-source-first",
        _ => "source-gone",
    };

    /// <summary>The source as a phrase: "shot {name}" for a shot source, the
    /// image's file name for an image source.</summary>
    public string SourcePhrase => IsShotSource ? "shot " + SourceName : SourceName;
}
