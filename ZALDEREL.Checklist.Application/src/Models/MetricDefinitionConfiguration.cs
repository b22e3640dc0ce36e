using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// The fingerprint of the definition a metric answer was given against: the live task, or the
/// day's snapshot when one exists.
/// </summary>
public static class MetricDefinitionConfiguration
{
    /// <summary>
    /// Both overloads must pass the same fields in the same order. A task and its snapshot then
    /// fingerprint alike when their definitions match, and a field added to only one overload makes
    /// every pair differ.
    /// </summary>
    public static string Compute(TaskDefinition task) => MetricDefinitionFingerprint.Compute(
        task.Id, task.Name, task.Description, (int)task.ExecutionType, (int)task.DayBlock, (int)task.ScheduleType,
        task.ScheduledTime, (int?)task.ScheduledDayOfWeek, task.ScheduledDayOfMonth, task.OneTimeDate, task.MonthlyWindowDays,
        task.MetricUnit, task.NumberAllowsFraction, task.NumberMinimum, task.NumberMaximum, task.AnswerRequired, task.TextMaxLength);

    /// <summary>
    /// Uses TaskDefinitionId rather than the snapshot's own id, so the fingerprint matches the live
    /// task's.
    /// </summary>
    public static string Compute(TaskHistorySnapshot snapshot) => MetricDefinitionFingerprint.Compute(
        snapshot.TaskDefinitionId, snapshot.Name, snapshot.Description, (int)snapshot.ExecutionType, (int)snapshot.DayBlock,
        (int)snapshot.ScheduleType, snapshot.ScheduledTime, (int?)snapshot.ScheduledDayOfWeek, snapshot.ScheduledDayOfMonth,
        snapshot.OneTimeDate, snapshot.MonthlyWindowDays, snapshot.MetricUnit, snapshot.NumberAllowsFraction,
        snapshot.NumberMinimum, snapshot.NumberMaximum, snapshot.AnswerRequired, snapshot.TextMaxLength);
}
