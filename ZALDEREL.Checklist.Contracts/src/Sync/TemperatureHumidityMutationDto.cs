namespace ZALDEREL.Checklist.Contracts.Sync;

/// <summary>
/// Row-level sync input carrying a task execution's latest shared state together
/// with its temperature-humidity reading. <see cref="BaseExecutionRevision"/> is
/// the execution revision the change was based on, for detecting concurrent edits.
/// </summary>
public sealed record TemperatureHumidityMutationDto(
    Guid ReadingId,
    Guid TaskExecutionId,
    Guid TaskDefinitionId,
    DateOnly WorkDate,
    decimal TemperatureC,
    decimal HumidityPercent,
    DateTime RecordedAtUtc,
    DateTime ReadingCreatedAtUtc,
    DateTime ReadingUpdatedAtUtc,
    DateTime? CompletedAtUtc,
    DateTime ExecutionCreatedAtUtc,
    DateTime ExecutionUpdatedAtUtc,
    long? BaseExecutionRevision,
    short? RecordedAtUtcOffsetMinutes = null,
    short? CompletedAtUtcOffsetMinutes = null);
