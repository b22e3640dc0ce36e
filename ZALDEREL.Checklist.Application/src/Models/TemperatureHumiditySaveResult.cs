/*
 * Returns a saved reading's values and its UTC time with offset; AlreadyRecorded defaults to
 * false.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record TemperatureHumiditySaveResult(
    decimal TemperatureC,
    decimal HumidityPercent,
    DateTime RecordedAtUtc,
    short RecordedAtUtcOffsetMinutes,
    bool AlreadyRecorded = false);
