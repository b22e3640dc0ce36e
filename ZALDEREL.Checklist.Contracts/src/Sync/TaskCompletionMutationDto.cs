/*
 * Completion state of one task on one work date, plus timestamps; the offset in minutes defaults
 * to null when omitted.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public sealed record TaskCompletionMutationDto(
    Guid TaskExecutionId,
    Guid TaskDefinitionId,
    DateOnly WorkDate,
    bool Completed,
    DateTime? CompletedAtUtc,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short? CompletedAtUtcOffsetMinutes = null);
