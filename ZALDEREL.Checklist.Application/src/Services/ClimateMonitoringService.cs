/*
 * Turns stored temperature and humidity readings into the latest reading and a per-day history
 * with a morning and a closing slot. The history loads the whole date range of readings in one
 * call and loads all task definitions, archived ones included. It maps each climate task's id to
 * its day block, then picks the newest reading for each day and block in memory.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// GetHistoryAsync has a default body that returns an empty list, so an implementation that does
/// not supply its own gives an empty history.
/// </summary>
public interface IClimateMonitoringService
{
    Task<LatestClimateReading?> GetLatestAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OwnerClimateHistoryDay>> GetHistoryAsync(
        DateOnly selectedWorkDate,
        int calendarDayCount,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<OwnerClimateHistoryDay>>(Array.Empty<OwnerClimateHistoryDay>());
}

public sealed class ClimateMonitoringService : IClimateMonitoringService
{
    private readonly ITemperatureHumidityReadingRepository _readings;
    private readonly ITaskDefinitionRepository _taskDefinitions;

    public ClimateMonitoringService(
        ITemperatureHumidityReadingRepository readings,
        ITaskDefinitionRepository taskDefinitions)
    {
        _readings = readings;
        _taskDefinitions = taskDefinitions;
    }

    public async Task<LatestClimateReading?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        // Null when the repository has no reading at all. Otherwise the fields, including the
        // offset minutes, are copied unchanged.
        var reading = await _readings.GetLatestAsync(cancellationToken);
        return reading is null
            ? null
            : new LatestClimateReading(
                reading.TemperatureC,
                reading.HumidityPercent,
                reading.RecordedAtUtc,
                reading.RecordedAtUtcOffsetMinutes);
    }

    public async Task<IReadOnlyList<OwnerClimateHistoryDay>> GetHistoryAsync(
        DateOnly selectedWorkDate,
        int calendarDayCount,
        CancellationToken cancellationToken = default)
    {
        // At least one day is required. Zero or a negative count throws before any repository
        // call.
        if (calendarDayCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(calendarDayCount));
        }

        // The range ends on the selected date and reaches back. For example, selected date the
        // 10th with count 3 gives the 8th to the 10th.
        var firstWorkDate = selectedWorkDate.AddDays(-(calendarDayCount - 1));
        var rangeReadings = await _readings.GetForDateRangeAsync(
            firstWorkDate,
            selectedWorkDate,
            cancellationToken);
        // Archived definitions are included so that readings taken for tasks archived later can
        // still be placed in a slot.
        var taskDefinitions = await _taskDefinitions.GetAllAsync(
            includeArchived: true,
            cancellationToken: cancellationToken);
        var blocksByTask = taskDefinitions
            .Where(task => task.ExecutionType == TaskExecutionType.TemperatureHumidity)
            .ToDictionary(task => task.Id, task => task.DayBlock);

        // Days are listed newest first: offset 0 is the selected date, and the oldest day comes
        // last.
        return Enumerable.Range(0, calendarDayCount)
            .Select(dayOffset => selectedWorkDate.AddDays(-dayOffset))
            .Select(workDate => new OwnerClimateHistoryDay(
                workDate,
                SelectSlot(rangeReadings, blocksByTask, workDate, TaskDayBlock.Morning),
                SelectSlot(rangeReadings, blocksByTask, workDate, TaskDayBlock.Closing)))
            .ToList();
    }

    private static ClimateHistoryRecord? SelectSlot(
        IReadOnlyList<TemperatureHumidityReading> readings,
        IReadOnlyDictionary<Guid, TaskDayBlock> blocksByTask,
        DateOnly workDate,
        TaskDayBlock dayBlock)
    {
        // Readings whose task is not a climate task, or whose block differs, are skipped. The
        // newest RecordedAtUtc wins, and on a tie the larger Id wins. Null means the slot has no
        // reading.
        var reading = readings
            .Where(item => item.WorkDate == workDate
                && blocksByTask.TryGetValue(item.TaskDefinitionId, out var block)
                && block == dayBlock)
            .OrderByDescending(item => item.RecordedAtUtc)
            .ThenByDescending(item => item.Id)
            .FirstOrDefault();
        return reading is null
            ? null
            : new ClimateHistoryRecord(
                reading.Id,
                reading.TemperatureC,
                reading.HumidityPercent,
                reading.RecordedAtUtc,
                reading.RecordedAtUtcOffsetMinutes);
    }
}
