namespace TELTATRO.VideoProducerContext.Blick.Hosting;

/// <summary>Puts text on the person's clipboard; throws where the text did not get there.</summary>
public interface IClipboard
{
    Task Copy(string text);
}
