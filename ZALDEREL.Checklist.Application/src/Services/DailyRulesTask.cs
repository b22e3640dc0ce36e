/*
 * Recognises the daily-rules task by its fixed definition id or, failing that, by a daily checkbox
 * task with exactly the expected name.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// The identifiable daily-rules completion task within the owner checklist.
/// </summary>
public static class DailyRulesTask
{
    public const string Name = "Прочитал ежедневные правила";

    public static Guid DefinitionId { get; } =
        Guid.Parse("10000000-0000-0000-0000-000000000001");

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an id match alone is enough. The name comparison is
    /// ordinal, so any difference in case or spacing fails.
    /// </summary>
    public static bool IsRequiredRulesTask(TodayTaskState task)
        => task.Id == DefinitionId
            || task.ExecutionType == TaskExecutionType.Checkbox
                && task.ScheduleType == TaskScheduleType.Daily
                && string.Equals(task.Name, Name, StringComparison.Ordinal);
}
