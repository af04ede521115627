namespace TELTATRO.VideoProducerContext.Blick.Forms;

public static class DragIDs
{
    /// <summary>Dragging a media file out of a media tile.</summary>
    public const string MediaKind = "media";

    /// <summary>Dragging a keyframe row, to reorder or to compose a video from.</summary>
    public const string KeyframeKind = "keyframe";

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, and Guid.TryParse in Parse reads it back.
    /// </summary>
    public static string Media(Guid id) => $"{MediaKind}:{id:N}";

    public static string Keyframe(Guid id) => $"{KeyframeKind}:{id:N}";

    /// <summary>
    /// Returns null for blank input, no colon, a colon at the start, or text after the first colon
    /// that is not a GUID. The kind is not checked against known kinds.
    /// </summary>
    public static (string Kind, Guid ID)? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var separator = value.IndexOf(':');
        if (separator <= 0)
        {
            return null;
        }

        return !Guid.TryParse(value[(separator + 1)..], out var id)
            ? null
            : (value[..separator], id);
    }
}
