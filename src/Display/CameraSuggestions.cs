namespace TELTATRO.VideoProducerContext.Blick.Display;

/// <summary>
/// The photographic language an editor coaches towards: the shot, the subject's size in frame, the camera's
/// movement and angle, and the lens. These are suggestions, never a list to pick from: camera speed and the
/// size worth having are judgements, and wording varies by what the video is made of, so every select here
/// offers a write-in choice and keeps the saved text when the cast changes.
/// </summary>
public static class CameraSuggestions
{
    /// <summary>
    /// How large the subject sits in frame, the shortest reading first. This is the row an editor waits for:
    /// it is the one change that, unlike movement or an angle, reads the same in every take.
    /// </summary>
    public static IReadOnlyList<string> ShotTypes { get; } =
    [
        "Extreme close-up",
        "Close-up",
        "Medium close-up",
        "Medium shot",
        "Medium wide shot",
        "Wide shot",
        "Extreme wide shot",
        "Over-the-shoulder",
        "Point of view",
        "Two-shot",
        "Insert",
    ];

    /// <summary>
    /// List order is display order. CardAngles keeps these entries first and in this spelling.
    /// </summary>
    public static IReadOnlyList<string> Angles { get; } =
    [
        "Eye level",
        "Low angle",
        "High angle",
        "Bird's-eye view",
        "Worm's-eye view",
        "Dutch angle",
        "Overhead",
    ];

    public static IReadOnlyList<string> Movements { get; } =
    [
        "Static",
        "Slow push in",
        "Pull out",
        "Pan left",
        "Pan right",
        "Tilt up",
        "Tilt down",
        "Tracking shot",
        "Dolly in",
        "Dolly out",
        "Orbit",
        "Handheld",
        "Crane up",
        "Crane down",
    ];

    /// <summary>Common focal lengths, from the widest to the longest.</summary>
    public static IReadOnlyList<string> Lenses { get; } =
    [
        "14mm ultra-wide",
        "24mm wide",
        "35mm",
        "50mm standard",
        "85mm portrait",
        "135mm telephoto",
        "Macro",
        "Anamorphic",
        "Fisheye",
    ];

    /// <summary>
    /// The names VfxRnD's storyboard agent writes for a card's <c>shot</c> field, and which the chat
    /// prompt hands it verbatim: what an editor calls a shot, kept because what crosses from one
    /// application to another is names and not positions in some list.
    /// </summary>
    public static IReadOnlyList<string> Shots { get; } =
    [
        "Wide",
        "Medium",
        "Close",
        "Over-the-shoulder",
        "Point of view",
        "Tracking",
        "Movement in frame",
        "Push-in",
        "Pull-out",
        "Walk-away",
        "High angle",
        "Low angle",
        "Snorricam",
        "Dutch angle",
        "Macro",
        "Top-down",
        "Abstract insert",
        "Handheld",
    ];

    /// <remarks>
    /// The inspector datalists mix two vocabularies. Appending exact names avoids duplicate rows while preserving
    /// both ordered groups.
    /// </remarks>
    public static IReadOnlyList<string> CardShotTypes { get; } =
        [.. ShotTypes.Concat(Shots).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Static initializers run in declaration order, so these combined lists must stay below the
    /// lists they read. Moved above, they would read null and the type initializer would throw.
    /// Distinct keeps the first spelling met. High, Low and Dutch angle are already in Angles, so
    /// only "Top-down" is added, at the end.
    /// </summary>
    public static IReadOnlyList<string> CardAngles { get; } =
        [.. Angles.Concat(["High angle", "Low angle", "Dutch angle", "Top-down"]).Distinct(StringComparer.OrdinalIgnoreCase)];
}
