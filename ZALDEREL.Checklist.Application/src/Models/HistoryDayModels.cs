/*
 * Keeps one work date's recorded tasks and derives completion counts from them, overall and per
 * day block. Each count rescans Tasks on every access, so nothing is cached.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record HistoryDaySnapshot(DateOnly WorkDate, IReadOnlyList<HistoryTaskRecord> Tasks)
{
    public int TotalCount => Tasks.Count;
    public int CompletedCount => Tasks.Count(task => task.IsCompleted);

    public int GetTotal(TaskDayBlock block)
    {
        return Tasks.Count(task => task.DayBlock == block);
    }

    /// <summary>
    /// Both conditions must hold, so a completed task in another block is skipped, and a block with
    /// no tasks yields zero.
    /// </summary>
    public int GetCompleted(TaskDayBlock block)
    {
        return Tasks.Count(task => task.DayBlock == block && task.IsCompleted);
    }
}

/// <summary>
/// Trailing arguments left out default to a required answer, fractional numbers allowed and a 2000
/// text limit.
/// </summary>
public sealed record HistoryTaskRecord(
    Guid SnapshotId,
    Guid TaskDefinitionId,
    string Name,
    string? Description,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    int DisplayOrder,
    TimeOnly? ScheduledTime,
    bool IsCompleted,
    DateTime? CompletedAtUtc,
    short? CompletedAtUtcOffsetMinutes,
    IReadOnlyList<ClimateHistoryRecord> ClimateReadings,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000,
    decimal? NumberAnswer = null,
    string? TextAnswer = null);
