using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a prop's image is called where a prompt attaches it, so the image tool can tell it apart.</summary>
public static class PropLabels
{
    /// <summary>The prop's name as written, trimmed, or "unnamed prop" where it is blank.</summary>
    public static string Of(Prop prop) =>
        string.IsNullOrWhiteSpace(prop.Name) ? "unnamed prop" : prop.Name.Trim();
}
