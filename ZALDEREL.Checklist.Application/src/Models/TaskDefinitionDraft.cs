/*
 * Holds a task definition's settings in one immutable record that compares by value.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Omitted trailing arguments default to no employee, MonthlyWindowDays 1, fractional numbers
/// allowed, no bounds, a required answer and TextMaxLength 2000.
/// </summary>
public sealed record TaskDefinitionDraft(
    string Name,
    string Description,
    bool IsActive,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    TimeOnly? ScheduledTime,
    DayOfWeek? ScheduledDayOfWeek,
    int? ScheduledDayOfMonth,
    DateOnly? OneTimeDate,
    Guid? AssignedEmployeeId = null,
    int MonthlyWindowDays = 1,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000);
