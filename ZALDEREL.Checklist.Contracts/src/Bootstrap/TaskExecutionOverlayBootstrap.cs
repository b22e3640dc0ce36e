/*
 * Immutable records that carry a task execution's completion state and a temperature and humidity
 * reading, each tied to a task definition and work date, with a revision number and UTC
 * timestamps.
 */
namespace ZALDEREL.Checklist.Contracts.Bootstrap;

/// <summary>
/// The last three parameters default to null, so callers may leave out the offset and both answers.
/// </summary>
public sealed record TaskExecutionBootstrapDto(
    Guid Id,
    Guid TaskDefinitionId,
    Guid? CompletedByEmployeeId,
    DateOnly WorkDate,
    bool Completed,
    DateTime? CompletedAtUtc,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short? CompletedAtUtcOffsetMinutes = null,
    decimal? NumberAnswer = null,
    string? TextAnswer = null);

/// <summary>
/// Like the execution record, the offset defaults to null when left out.
/// </summary>
public sealed record TemperatureHumidityReadingBootstrapDto(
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
