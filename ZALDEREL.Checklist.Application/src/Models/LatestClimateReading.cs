/*
 * Holds one temperature and humidity reading, its UTC time and an optional offset in minutes.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record LatestClimateReading(
    decimal TemperatureC,
    decimal HumidityPercent,
    DateTime RecordedAtUtc,
    short? RecordedAtUtcOffsetMinutes);
