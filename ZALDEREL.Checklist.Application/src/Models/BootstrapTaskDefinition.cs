/*
 * Immutable record carrying one task definition's scheduling fields, answer constraints, deletion
 * and archive state, revision number and UTC timestamps.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them: a one-day monthly window,
/// fractional numbers allowed, no numeric bounds, answer required and a 2000-character text limit.
/// </summary>
public sealed record BootstrapTaskDefinition(
    Guid Id,
    Guid? AssignedEmployeeId,
    string Name,
    string Description,
    bool IsActive,
    int DisplayOrder,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    TimeOnly? ScheduledTime,
    DayOfWeek? ScheduledDayOfWeek,
    int? ScheduledDayOfMonth,
    DateOnly? OneTimeDate,
    bool IsDeleted,
    DateTime? ArchivedAtUtc,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    int MonthlyWindowDays = 1,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000);
