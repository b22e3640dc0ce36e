/*
 * Holds one task's state for today as an immutable record: schedule, completion and reading
 * timestamps with optional offsets, and any answers.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Callers may omit the trailing parameters, which default to a required answer, fractions allowed,
/// no numeric bounds and 2000-character text.
/// </summary>
public sealed record TodayTaskState(
    Guid Id,
    string Name,
    string Description,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    TimeOnly? ScheduledTime,
    bool IsCompleted,
    DateTime? CompletedAtUtc,
    decimal? TemperatureC,
    decimal? HumidityPercent,
    DateTime? RecordedAtUtc,
    short? CompletedAtUtcOffsetMinutes = null,
    short? RecordedAtUtcOffsetMinutes = null,
    DateOnly? OneTimeDate = null,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000,
    decimal? NumberAnswer = null,
    string? TextAnswer = null);
