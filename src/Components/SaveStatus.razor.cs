/*
 * Formats the last save time as 24-hour HH:mm in the injected time provider's local time zone, for
 * a save indicator driven by its parameters.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.VideoProducerContext.Blick.Components;

public partial class SaveStatus : ComponentBase
{
    [Parameter] public SaveState State { get; set; }
    [Parameter] public DateTimeOffset? SavedAt { get; set; }
    [Parameter] public string? ErrorText { get; set; }

    [Inject] private TimeProvider Time { get; set; } = default!;

    private string SavedText
    {
        get
        {
            // Without SavedAt, the current local time is shown instead.
            var instant = SavedAt ?? Time.GetLocalNow();
            return TimeZoneInfo.ConvertTime(instant, Time.LocalTimeZone)
                .ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
