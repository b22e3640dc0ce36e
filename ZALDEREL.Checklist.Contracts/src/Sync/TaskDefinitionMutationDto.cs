/*
 * Immutable task definition snapshot: schedule, assignment, answer-validation settings,
 * soft-delete and archive markers, and UTC timestamps.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

/// <summary>
/// Only the first seventeen arguments are required; omitted ones default to a one-day monthly
/// window, no unit or bounds, fractions allowed, a required answer and a 2000-character text limit.
/// </summary>
public sealed record TaskDefinitionMutationDto(
    Guid Id,
    Guid? AssignedEmployeeId,
    string Name,
    string Description,
    bool IsActive,
    int DisplayOrder,
    int DayBlock,
    int ExecutionType,
    int ScheduleType,
    TimeOnly? ScheduledTime,
    int? ScheduledDayOfWeek,
    int? ScheduledDayOfMonth,
    DateOnly? OneTimeDate,
    bool IsDeleted,
    DateTime? ArchivedAtUtc,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    int MonthlyWindowDays = 1,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000);
