namespace TELTATRO.VideoProducerContext.Blick;

/// <summary>
/// Opciones del bloque que el anfitrión fija en sus servicios.
/// </summary>
public sealed class VideoProducerBlickOptions
{
    /// <summary>El concepto de «proyecto» que el anfitrión emplea.</summary>
    public string? ProjectNoun { get; set; }
}
