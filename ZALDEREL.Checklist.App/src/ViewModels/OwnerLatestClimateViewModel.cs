/*
 * Formats the latest climate reading for a summary view using Russian number formatting. With no
 * reading, it shows dashes and a no-data caption. Otherwise it shows temperature, humidity and the
 * date and time the reading was saved.
 */
using System.Globalization;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerLatestClimateViewModel
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    public OwnerLatestClimateViewModel(LatestClimateReading? reading)
    {
        HasData = reading is not null;
        TemperatureText = reading is null
            ? "—"
            : reading.TemperatureC.ToString("0.##", RussianCulture) + " °C";
        HumidityText = reading is null
            ? "—"
            : reading.HumidityPercent.ToString("0.##", RussianCulture) + " %";
        if (reading is null)
        {
            RecordedAtText = "Нет данных";
        }
        else
        {
            // For a present reading the restored timestamp is taken as non-null; a missing offset
            // is marked with a UTC suffix on the text.
            var recordedAt = StoreLocalTimestamp.Restore(
                reading.RecordedAtUtc,
                reading.RecordedAtUtcOffsetMinutes)!.Value;
            RecordedAtText = $"Сохранено: {recordedAt:dd.MM.yyyy HH:mm}"
                + (reading.RecordedAtUtcOffsetMinutes is null ? " UTC" : string.Empty);
        }
    }

    public bool HasData { get; }

    public string TemperatureText { get; }

    public string HumidityText { get; }

    public string RecordedAtText { get; }
}
