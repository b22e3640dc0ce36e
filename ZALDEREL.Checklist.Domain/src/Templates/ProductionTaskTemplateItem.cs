/*
 * Defines two immutable template records keyed by TemplateId and ordered by DisplayOrder: one for
 * a task with its schedule fields, and one for a titled daily rule text.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Domain.Templates;

/// <summary>
/// When omitted, the schedule fields default to null and MonthlyWindowDays defaults to 1.
/// </summary>
public sealed record ProductionTaskTemplateItem(
    Guid TemplateId,
    string Name,
    string Description,
    int DisplayOrder,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    TimeOnly? ScheduledTime = null,
    DayOfWeek? ScheduledDayOfWeek = null,
    int? ScheduledDayOfMonth = null,
    DateOnly? OneTimeDate = null,
    int MonthlyWindowDays = 1);

public sealed record ProductionDailyRuleTemplateItem(
    Guid TemplateId,
    int DisplayOrder,
    string Title,
    string Body);
