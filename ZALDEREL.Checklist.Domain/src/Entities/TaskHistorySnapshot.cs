/*
 * Repeats a task definition's display, answer and schedule fields for one work date, with the same
 * starting values of true, true, 2000 and 1. The assigned and completing employees are kept as ids
 * paired with plain name strings, not looked up. The class has no active, deleted or archive
 * fields.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class TaskHistorySnapshot
{
    public Guid Id { get; set; }
    public Guid TaskDefinitionId { get; set; }
    public Guid? AssignedEmployeeId { get; set; }
    public string? AssignedEmployeeNameSnapshot { get; set; }
    public Guid? CompletedByEmployeeId { get; set; }
    public string? CompletedByEmployeeNameSnapshot { get; set; }
    public DateOnly WorkDate { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
    public TaskDayBlock DayBlock { get; set; }
    public TaskExecutionType ExecutionType { get; set; }
    public string? MetricUnit { get; set; }
    public decimal? NumberMinimum { get; set; }
    public decimal? NumberMaximum { get; set; }
    public bool NumberAllowsFraction { get; set; } = true;
    public bool AnswerRequired { get; set; } = true;
    public int TextMaxLength { get; set; } = 2000;
    public TaskScheduleType ScheduleType { get; set; }
    public TimeOnly? ScheduledTime { get; set; }
    public DayOfWeek? ScheduledDayOfWeek { get; set; }
    public int? ScheduledDayOfMonth { get; set; }
    public int MonthlyWindowDays { get; set; } = 1;
    public DateOnly? OneTimeDate { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
