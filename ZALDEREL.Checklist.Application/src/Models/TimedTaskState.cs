/*
 * Holds a task's timing status; NotTimed is one shared instance with no due time and zero minutes.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record TimedTaskState(
    TimedTaskStatus Status,
    DateTimeOffset? DueAt,
    int MinutesUntilDue,
    int MinutesOverdue)
{
    public static TimedTaskState NotTimed { get; } = new(TimedTaskStatus.None, null, 0, 0);
}
