/*
 * Carries one temperature and humidity reading for a task definition and work date, with revision,
 * timestamps and an optional offset.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record BootstrapTemperatureHumidityReading(
    Guid Id,
    Guid TaskDefinitionId,
    DateOnly WorkDate,
    decimal TemperatureC,
    decimal HumidityPercent,
    DateTime RecordedAtUtc,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short? RecordedAtUtcOffsetMinutes = null);
