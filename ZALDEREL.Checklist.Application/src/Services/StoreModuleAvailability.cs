/*
 * Decides whether a task is available under the store's enabled modules, with one overload for
 * today's task state and one for history records that apply the same rule. One-time tasks follow
 * the internal-tasks module, temperature-humidity tasks follow the climate module, and every other
 * task follows the daily-tasks module.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

public static class StoreModuleAvailability
{
    public static bool IsAvailable(
        TodayTaskState task,
        StoreSettings settings)
    {
        // The internal check runs first, so an internal measurement follows the internal-tasks
        // module rather than the climate module.
        if (IsInternalTask(
            task.ExecutionType,
            task.DayBlock,
            task.ScheduleType))
        {
            return settings.InternalTasksModuleEnabled;
        }

        return task.ExecutionType == TaskExecutionType.TemperatureHumidity
            ? settings.ClimateModuleEnabled
            : settings.DailyTasksModuleEnabled;
    }

    /// <summary>
    /// Mirrors the overload above for history records, so the two rules must be changed together.
    /// </summary>
    public static bool IsAvailable(
        HistoryTaskRecord task,
        StoreSettings settings)
    {
        if (IsInternalTask(
            task.ExecutionType,
            task.DayBlock,
            task.ScheduleType))
        {
            return settings.InternalTasksModuleEnabled;
        }

        return task.ExecutionType == TaskExecutionType.TemperatureHumidity
            ? settings.ClimateModuleEnabled
            : settings.DailyTasksModuleEnabled;
    }

    /// <summary>
    /// Only the schedule type decides here; the execution type and day block are passed in but not
    /// read.
    /// </summary>
    private static bool IsInternalTask(
        TaskExecutionType executionType,
        TaskDayBlock dayBlock,
        TaskScheduleType scheduleType)
    {
        // Every one-time task counts as internal, whatever its block or type.
        return scheduleType == TaskScheduleType.OneTime;
    }
}
