/*
 * Carries one task's settings and assignment for a single work date, storing employee names beside
 * their ids and sending day block, execution type and schedule type as integers.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;

/// <summary>
/// The trailing parameters have defaults, so callers may omit them; an omitted TextMaxLength
/// becomes 2000 and an omitted AnswerRequired becomes true.
/// </summary>
public sealed record TaskHistorySnapshotBootstrapDto(
    Guid Id,
    Guid TaskDefinitionId,
    Guid? AssignedEmployeeId,
    string AssignedEmployeeNameSnapshot,
    Guid? CompletedByEmployeeId,
    string CompletedByEmployeeNameSnapshot,
    DateOnly WorkDate,
    string Name,
    string Description,
    int DisplayOrder,
    int DayBlock,
    int ExecutionType,
    int ScheduleType,
    TimeOnly? ScheduledTime,
    int? ScheduledDayOfWeek,
    int? ScheduledDayOfMonth,
    DateOnly? OneTimeDate,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    int MonthlyWindowDays = 1,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000);
