/*
 * Turns a presentation status into the words a person reads, falling back to the enum value's own
 * name for any status the switch does not list.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>The words a person reads for each presentation status.</summary>
public static class PresentationStatusNames
{
    /// <summary>
    /// Only InProduction reads differently from its member name, as "In production"; a value
    /// outside the five, such as (PresentationStatus)9, shows as "9".
    /// </summary>
    public static string For(PresentationStatus status) => status switch
    {
        PresentationStatus.Drafting => "Drafting",
        PresentationStatus.InProduction => "In production",
        PresentationStatus.Sent => "Sent",
        PresentationStatus.Won => "Won",
        PresentationStatus.Lost => "Lost",
        _ => status.ToString(),
    };
}
