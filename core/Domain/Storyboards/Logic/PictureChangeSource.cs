namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Who or what is making a change to a picture's stamp, so the stamp records where it came from.
/// A host that knows better than the screen (an agent, a named person) registers its own.
/// </summary>
public interface IPictureChangeSource
{
    /// <summary>The name the stamp records, such as "Screen".</summary>
    string Name { get; }
}

/// <summary>The change sources the plug-in knows by itself.</summary>
public sealed class PictureChangeSource : IPictureChangeSource
{
    private PictureChangeSource(string name)
    {
        Name = name;
    }

    /// <summary>A change made by the person at the screen; used when no other source is registered.</summary>
    public static PictureChangeSource Screen { get; } = new("Screen");

    /// <inheritdoc />
    public string Name { get; }
}
