/*
 * Carries one task definition as an immutable positional record: identity, optional assignee,
 * schedule settings, deletion and archive state, revision and timestamps, plus optional number and
 * text answer limits.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;

/// <summary>
/// The last seven parameters have defaults, so a call that omits them gets a one-day monthly
/// window, no unit, fractions allowed, no minimum or maximum, a required answer and a text length
/// of 2000.
/// </summary>
public sealed record TaskDefinitionBootstrapDto(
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
