/*
 * Turns one day of store climate history into display text for Russian-language views. The day
 * model builds a date heading and two slot models, one for morning and one for evening. Each slot
 * formats an optional reading into temperature, humidity and time strings. When the reading is
 * absent, the slot shows a placeholder instead.
 */
using System.Globalization;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerClimateHistoryDayViewModel
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    public OwnerClimateHistoryDayViewModel(OwnerClimateHistoryDay day)
    {
        WorkDate = day.WorkDate;
        DateText = day.WorkDate.ToDateTime(TimeOnly.MinValue)
            .ToString("dddd, d MMMM", RussianCulture);
        // Day names come out lowercase in this culture, so only the first character is upper-cased
        // and the rest of the string is kept as formatted.
        DateText = char.ToUpper(DateText[0], RussianCulture) + DateText[1..];
        Morning = new OwnerClimateHistorySlotViewModel("Утро", day.Morning);
        Evening = new OwnerClimateHistorySlotViewModel("Вечер", day.Evening);
    }

    public DateOnly WorkDate { get; }

    public string DateText { get; }

    public OwnerClimateHistorySlotViewModel Morning { get; }

    public OwnerClimateHistorySlotViewModel Evening { get; }
}

public sealed class OwnerClimateHistorySlotViewModel
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    public OwnerClimateHistorySlotViewModel(string title, ClimateHistoryRecord? reading)
    {
        Title = title;
        HasReading = reading is not null;
        // The raw values stay null when there is no reading, so bindings can tell a missing
        // measurement apart from a zero value.
        TemperatureValue = reading?.TemperatureC;
        HumidityValue = reading?.HumidityPercent;
        EmptyText = reading is null ? "Нет замера" : string.Empty;
        // The "0.##" format drops trailing zeros and uses the Russian decimal comma, so 21.50
        // becomes "21,5 °C" and 22 becomes "22 °C".
        TemperatureText = reading is null
            ? string.Empty
            : reading.TemperatureC.ToString("0.##", RussianCulture) + " °C";
        HumidityText = reading is null
            ? string.Empty
            : reading.HumidityPercent.ToString("0.##", RussianCulture) + " %";
        var restoredMeasurementTime = StoreLocalTimestamp.Restore(
            reading?.RecordedAtUtc,
            reading?.RecordedAtUtcOffsetMinutes);
        // The time is shown whenever a timestamp is restored; a reading stored without an offset
        // gets a UTC suffix so its time is not mistaken for local time.
        MeasurementTimeText = restoredMeasurementTime is null
            ? string.Empty
            : $"Время: {restoredMeasurementTime.Value:HH:mm}"
                + (reading!.RecordedAtUtcOffsetMinutes is null ? " UTC" : string.Empty);
    }

    public string Title { get; }

    public bool HasReading { get; }

    public bool HasNoReading => !HasReading;

    public decimal? TemperatureValue { get; }

    public decimal? HumidityValue { get; }

    public string EmptyText { get; }

    public string TemperatureText { get; }

    public string HumidityText { get; }

    public string MeasurementTimeText { get; }
}
