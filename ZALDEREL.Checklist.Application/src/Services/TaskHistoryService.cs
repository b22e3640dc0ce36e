/*
 * Builds the checklist history for one date by combining task definitions or their stored
 * snapshots with that date's executions and temperature-humidity readings. GetDayAsync rejects
 * future dates, uses the live schedule for today, and for past dates relies on snapshots, writing
 * them once from definitions created before the date ended if none exist yet. Today's records come
 * from CreateCurrentPlanAsync, which also keeps tasks that left the plan but carry a fact, while
 * past dates map snapshots directly. Both CreateRecord overloads derive completion the same way,
 * and the final list is sorted by block, display order, time and task id.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class TaskHistoryService(
    ITaskDefinitionRepository taskDefinitions,
    ITaskExecutionRepository taskExecutions,
    ITemperatureHumidityReadingRepository readings,
    ITaskHistorySnapshotRepository historySnapshots,
    TimeProvider? timeProvider = null) : ITaskHistoryService
{
    /// <summary>
    /// Falls back to the system clock and zone when none is injected; both the local "today" in
    /// GetDayAsync and the zone used by GetEndOfWorkDateUtc come from this one provider.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// The repository is queried with yesterday as the bound, and yesterday itself is returned when
    /// it finds no date, so a date is produced even when no snapshots exist at all.
    /// </summary>
    public async Task<DateOnly> GetInitialDateAsync(DateOnly today, CancellationToken cancellationToken = default)
    {
        DateOnly previousDay = today.AddDays(-1);
        DateOnly? latestSnapshotDate = await historySnapshots.GetLatestDateAsync(previousDay, cancellationToken);
        return latestSnapshotDate ?? previousDay;
    }

    public async Task<HistoryDaySnapshot> GetDayAsync(DateOnly workDate, CancellationToken cancellationToken = default)
    {
        // Today is the local calendar date of the time provider, not the UTC date, so the
        // future-date check and the today branch follow local midnight.
        DateOnly today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        if (workDate > today)
        {
            throw new ChecklistValidationException("История будущих дат недоступна.");
        }

        IReadOnlyList<TaskHistorySnapshot> snapshots = await historySnapshots.GetForDateAsync(workDate, cancellationToken);
        IReadOnlyList<TaskDefinition> scheduledTasks = [];

        // For today the live schedule is loaded and any existing snapshots are left for
        // CreateCurrentPlanAsync to merge in; no snapshots are written here.
        if (workDate == today)
        {
            scheduledTasks = await taskDefinitions.GetScheduledForDateAsync(workDate, cancellationToken);
        }
        else if (snapshots.Count == 0)
        {
            // Until a past date has durable snapshots, history continues to show
            // the definitions that were active at the end of that date.
            scheduledTasks = await taskDefinitions.GetScheduledForDateAsync(workDate, cancellationToken);
            // Definitions created at or after local midnight ending the work date are dropped, so
            // tasks added later do not appear in an older day's history.
            DateTime endOfWorkDateUtc = GetEndOfWorkDateUtc(workDate);
            scheduledTasks = scheduledTasks
                .Where(task => task.CreatedAtUtc < endOfWorkDateUtc)
                .ToList();
            await historySnapshots.EnsureForDateAsync(
                workDate,
                scheduledTasks,
                DateTime.UtcNow,
                cancellationToken);
            // Re-reading is required because past dates build records only from snapshots; without
            // it the freshly ensured rows would not be in the list and the day would show nothing.
            snapshots = await historySnapshots.GetForDateAsync(workDate, cancellationToken);
        }

        IReadOnlyList<TaskExecution> executionRows = await taskExecutions.GetForDateAsync(workDate, cancellationToken);
        // Assumes at most one execution per task for the date; a second row with the same
        // TaskDefinitionId makes ToDictionary throw.
        var executionsByTask = executionRows.ToDictionary(execution => execution.TaskDefinitionId);

        IReadOnlyList<TemperatureHumidityReading> readingRows = await readings.GetForDateAsync(workDate, cancellationToken);
        // Readings are ordered by time and then id, so the list is stable and its last element is
        // the latest reading, which CreateRecord uses as a completion time.
        var readingsByTask = readingRows
            .GroupBy(reading => reading.TaskDefinitionId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<TemperatureHumidityReading>)group.OrderBy(reading => reading.RecordedAtUtc).ThenBy(reading => reading.Id).ToList());

        // Past dates use snapshots alone, so later edits to definitions do not change how an older
        // day is shown.
        List<HistoryTaskRecord> records = workDate == today
            ? await CreateCurrentPlanAsync(
                scheduledTasks,
                snapshots,
                executionRows,
                executionsByTask,
                readingsByTask,
                cancellationToken)
            : snapshots.Select(snapshot => CreateRecord(snapshot, executionsByTask, readingsByTask)).ToList();

        // TaskDefinitionId is the final tie-breaker, which keeps the order deterministic when
        // block, display order and scheduled time are all equal.
        records = records
            .OrderBy(snapshot => snapshot.DayBlock)
            .ThenBy(snapshot => snapshot.DisplayOrder)
            .ThenBy(snapshot => snapshot.ScheduledTime)
            .ThenBy(snapshot => snapshot.TaskDefinitionId)
            .ToList();

        return new HistoryDaySnapshot(workDate, records);
    }

    private async Task<List<HistoryTaskRecord>> CreateCurrentPlanAsync(
        IReadOnlyList<TaskDefinition> scheduledTasks,
        IReadOnlyList<TaskHistorySnapshot> snapshots,
        IReadOnlyList<TaskExecution> executionRows,
        IReadOnlyDictionary<Guid, TaskExecution> executionsByTask,
        IReadOnlyDictionary<Guid, IReadOnlyList<TemperatureHumidityReading>> readingsByTask,
        CancellationToken cancellationToken)
    {
        // If several snapshots share a task id, only the first one returned by the repository is
        // used.
        var snapshotsByTask = snapshots
            .GroupBy(snapshot => snapshot.TaskDefinitionId)
            .ToDictionary(group => group.Key, group => group.First());
        var plannedTaskIds = scheduledTasks.Select(task => task.Id).ToHashSet();
        // A task counts as having a fact if its execution is completed, or it has any execution
        // and its snapshot is a climate measurement, or it has at least one reading.
        var factTaskIds = executionRows
            .Where(execution => execution.Completed
                || snapshotsByTask.TryGetValue(execution.TaskDefinitionId, out TaskHistorySnapshot? historySnapshot)
                    && historySnapshot.ExecutionType == TaskExecutionType.TemperatureHumidity)
            .Select(execution => execution.TaskDefinitionId)
            .Concat(
                readingsByTask
                    .Where(group => group.Value.Count > 0)
                    .Select(group => group.Key))
            .ToHashSet();
        // Every scheduled task yields one record, paired with its snapshot when one exists for
        // this date, or null otherwise.
        var result = scheduledTasks
            .Select(task => CreateRecord(
                task,
                snapshotsByTask.GetValueOrDefault(task.Id),
                executionsByTask,
                readingsByTask))
            .ToList();

        // Separate current-plan snapshots are immutable definition copies. If a
        // linked task is removed from the current plan but still has a fact, keep
        // that snapshot as the historical fallback for the date.
        var removedPlanSnapshots = snapshots
            .Where(snapshot => !plannedTaskIds.Contains(snapshot.TaskDefinitionId)
                && factTaskIds.Contains(snapshot.TaskDefinitionId))
            .ToList();
        result.AddRange(removedPlanSnapshots.Select(snapshot =>
            CreateRecord(snapshot, executionsByTask, readingsByTask)));

        // Tasks already covered either by the plan or by a retained snapshot; facts outside this
        // set still need a record.
        var representedTaskIds = plannedTaskIds
            .Concat(removedPlanSnapshots.Select(snapshot => snapshot.TaskDefinitionId))
            .ToHashSet();
        var factsMissingSnapshots = factTaskIds
            .Where(taskId => !representedTaskIds.Contains(taskId))
            .ToHashSet();

        // Definitions can be physically deleted by retention cleanup. Their facts
        // must remain visible even when every snapshot was removed with them.
        if (factsMissingSnapshots.Count > 0)
        {
            // Archived and inactive definitions are included. A fact whose definition is not
            // returned here produces no record.
            IReadOnlyList<TaskDefinition> definitions = await taskDefinitions.GetAllAsync(
                includeArchived: true,
                cancellationToken);
            // Such records are built from the current definition with no snapshot, so their id is
            // the task id itself.
            result.AddRange(definitions
                .Where(task => factsMissingSnapshots.Contains(task.Id))
                .Select(task => CreateRecord(task, null, executionsByTask, readingsByTask)));
        }

        return result;
    }

    /// <summary>
    /// Builds a record from a live definition; the record's id is the snapshot id when a snapshot
    /// is supplied, otherwise the task id.
    /// </summary>
    private HistoryTaskRecord CreateRecord(
        TaskDefinition task,
        TaskHistorySnapshot? snapshot,
        IReadOnlyDictionary<Guid, TaskExecution> executions,
        IReadOnlyDictionary<Guid, IReadOnlyList<TemperatureHumidityReading>> readings)
    {
        executions.TryGetValue(task.Id, out TaskExecution? execution);
        readings.TryGetValue(task.Id, out IReadOnlyList<TemperatureHumidityReading>? taskReadings);
        taskReadings ??= [];

        // If the definition changed after completion, the fact still reflects what
        // was actually performed at that moment. The snapshot remains documentary.
        // Numeric overrides are task facts, so they take precedence over the current
        // definition even when the definition itself changed later.
        if (execution?.Completed == true
            && snapshot is not null
            && snapshot.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text)
        {
            // Returns the snapshot-based record, so the answer is shown with the snapshot's name,
            // type, limits and unit instead of the current definition's values.
            return CreateRecord(snapshot, executions, readings);
        }

        // Climate tasks count as complete once any reading exists, whatever the execution row
        // says; other types need a completed execution.
        bool isClimateTask = task.ExecutionType == TaskExecutionType.TemperatureHumidity;
        bool isCompleted = isClimateTask
            ? taskReadings.Count > 0
            : execution?.Completed == true;
        // For climate tasks the execution's time wins, else the latest reading's time: readings at
        // 08:00 and 14:00 with no execution give 14:00.
        DateTime? completedAtUtc = isClimateTask
            ? execution?.CompletedAtUtc ?? taskReadings.LastOrDefault()?.RecordedAtUtc
            : execution?.CompletedAtUtc;

        // Descriptive fields and limits come from the current definition, while completion data,
        // answers and readings come from the day's facts.
        return new HistoryTaskRecord(
            snapshot?.Id ?? task.Id,
            task.Id,
            task.Name,
            task.Description,
            task.DayBlock,
            task.ExecutionType,
            task.ScheduleType,
            task.DisplayOrder,
            task.ScheduledTime,
            isCompleted,
            completedAtUtc,
            execution?.CompletedAtUtcOffsetMinutes,
            taskReadings.Select(ToClimateRecord).ToList(),
            task.MetricUnit,
            task.NumberAllowsFraction,
            task.NumberMinimum,
            task.NumberMaximum,
            task.AnswerRequired,
            task.TextMaxLength,
            execution?.NumberAnswer,
            execution?.TextAnswer);
    }

    /// <summary>
    /// Mirrors the completion rules of the definition overload but takes every descriptive field
    /// from the snapshot, so it does not depend on a definition still existing.
    /// </summary>
    private static HistoryTaskRecord CreateRecord(
        TaskHistorySnapshot snapshot,
        IReadOnlyDictionary<Guid, TaskExecution> executions,
        IReadOnlyDictionary<Guid, IReadOnlyList<TemperatureHumidityReading>> readings)
    {
        executions.TryGetValue(snapshot.TaskDefinitionId, out TaskExecution? execution);
        readings.TryGetValue(snapshot.TaskDefinitionId, out IReadOnlyList<TemperatureHumidityReading>? taskReadings);
        taskReadings ??= [];
        bool isClimateTask = snapshot.ExecutionType == TaskExecutionType.TemperatureHumidity;
        bool isCompleted = isClimateTask
            ? taskReadings.Count > 0
            : execution?.Completed == true;
        DateTime? completedAtUtc = isClimateTask
            ? execution?.CompletedAtUtc ?? taskReadings.LastOrDefault()?.RecordedAtUtc
            : execution?.CompletedAtUtc;

        return new HistoryTaskRecord(
            snapshot.Id,
            snapshot.TaskDefinitionId,
            snapshot.Name,
            snapshot.Description,
            snapshot.DayBlock,
            snapshot.ExecutionType,
            snapshot.ScheduleType,
            snapshot.DisplayOrder,
            snapshot.ScheduledTime,
            isCompleted,
            completedAtUtc,
            execution?.CompletedAtUtcOffsetMinutes,
            taskReadings.Select(ToClimateRecord).ToList(),
            snapshot.MetricUnit,
            snapshot.NumberAllowsFraction,
            snapshot.NumberMinimum,
            snapshot.NumberMaximum,
            snapshot.AnswerRequired,
            snapshot.TextMaxLength,
            execution?.NumberAnswer,
            execution?.TextAnswer);
    }

    /// <summary>
    /// Returns the UTC instant of the local midnight that starts the following day; with a zone at
    /// UTC+3 it is 21:00 UTC on the work date itself.
    /// </summary>
    private DateTime GetEndOfWorkDateUtc(DateOnly workDate)
    {
        // The kind is set to Unspecified so GetUtcOffset reads the value as wall-clock time in the
        // provider's zone and the DateTimeOffset constructor accepts that zone's offset.
        DateTime localUnspecified = DateTime.SpecifyKind(
            workDate.AddDays(1).ToDateTime(TimeOnly.MinValue),
            DateTimeKind.Unspecified);
        TimeSpan offset = _timeProvider.LocalTimeZone.GetUtcOffset(localUnspecified);
        return new DateTimeOffset(localUnspecified, offset).UtcDateTime;
    }

    /// <summary>
    /// Copies one reading into the history shape, keeping its stored offset so local recording time
    /// can be shown.
    /// </summary>
    private static ClimateHistoryRecord ToClimateRecord(TemperatureHumidityReading reading) =>
        new(
            reading.Id,
            reading.TemperatureC,
            reading.HumidityPercent,
            reading.RecordedAtUtc,
            reading.RecordedAtUtcOffsetMinutes);
}
