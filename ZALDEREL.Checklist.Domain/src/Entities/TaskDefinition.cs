/*
 * Describes one task of a store. It says where the task is shown (day block, display order), how
 * it is answered (execution type, metric unit, number bounds, fraction and required flags, text
 * limit starting at 2000) and when it is due (schedule type with time, weekday, day of month,
 * one-time date). It also has an optional assigned employee, a deletion flag and an archive time.
 * MonthlyWindowDays starts at 1, the smallest window MonthlyTaskWindow accepts.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class TaskDefinition
{
    public Guid Id { get; set; }
    public Guid StoreLocationId { get; set; }
    public Guid? AssignedEmployeeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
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
    public bool IsDeleted { get; set; }
    public DateTime? ArchivedAtUtc { get; set; }
}
