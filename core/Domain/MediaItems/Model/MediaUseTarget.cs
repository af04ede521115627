namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>
/// The slot a media pool's "Use as …" action puts an image in: on the current character,
/// location, view or prop card, or as the storyboard's style reference.
/// </summary>
public enum MediaUseTarget
{
    /// <summary>The current character's three-panel sheet.</summary>
    CharacterImage,

    /// <summary>The current character's starter image, which the sheet is drawn from.</summary>
    CharacterStarter,

    /// <summary>The current location's image.</summary>
    LocationImage,

    /// <summary>The current location view's image.</summary>
    LocationViewImage,

    /// <summary>The current prop's image.</summary>
    PropImage,

    /// <summary>The storyboard's style reference, which needs no current card.</summary>
    StyleReference,
}
