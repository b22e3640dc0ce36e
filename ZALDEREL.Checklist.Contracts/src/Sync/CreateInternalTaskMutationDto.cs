/*
 * Immutable sync payload for creating an internal task on one work date, with an optional
 * scheduled time.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public sealed record CreateInternalTaskMutationDto(
    Guid Id,
    string Name,
    string Description,
    DateOnly WorkDate,
    TimeOnly? ScheduledTime,
    int DisplayOrder,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
