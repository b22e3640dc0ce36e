/*
 * Classifies a task's timing for a work day as not timed, completed, upcoming, due soon, due or
 * overdue, and counts the minutes until the task is due or since it became due. The scheduled
 * moment is built in the time provider's local zone, and "now" comes from the same provider, so
 * tests can replace both the clock and the zone. The exception type carries an existing
 * temperature and humidity reading.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Carries the reading that already exists, so a handler can show or reuse it.
/// </summary>
public sealed class TemperatureHumidityAlreadyRecordedException : Exception
{
    public TemperatureHumidityAlreadyRecordedException(TemperatureHumidityReading reading) =>
        Reading = reading;

    public TemperatureHumidityReading Reading { get; }
}

public sealed class TimedTaskStateService : ITimedTaskStateService
{
    /// <summary>
    /// Tasks due within this window (15 minutes or less) count as DueSoon rather than Upcoming.
    /// </summary>
    public static readonly TimeSpan DueSoonThreshold = TimeSpan.FromMinutes(15);
    private readonly TimeProvider _timeProvider;

    public TimedTaskStateService(TimeProvider? timeProvider = null) =>
        _timeProvider = timeProvider ?? TimeProvider.System;

    public TimedTaskState GetState(TodayTaskState task, DateOnly workDate)
    {
        var isOneTime = task.ScheduleType == TaskScheduleType.OneTime && task.OneTimeDate.HasValue;
        // A one-time task with a date is timed even when it has no time of day.
        if (task.ScheduledTime is null && !isOneTime) return TimedTaskState.NotTimed;
        var date = isOneTime ? task.OneTimeDate!.Value : workDate;
        // With no time of day, the moment defaults to `TimeOnly.MaxValue`, which is the very end
        // of that date.
        var scheduledAt = CreateLocalDateTime(date, task.ScheduledTime ?? TimeOnly.MaxValue);
        // A completed task is reported as completed whatever the clock says, with both counters at
        // zero.
        if (task.IsCompleted)
        {
            return new TimedTaskState(TimedTaskStatus.Completed, scheduledAt, 0, 0);
        }

        var now = _timeProvider.GetLocalNow();
        var untilDue = scheduledAt - now;

        if (untilDue > DueSoonThreshold)
        {
            return new TimedTaskState(
                TimedTaskStatus.Upcoming,
                scheduledAt,
                Math.Max(0, (int)Math.Ceiling(untilDue.TotalMinutes)),
                0);
        }

        // Minutes are rounded up with a minimum of 1. For a task scheduled at 10:00, a clock
        // reading of 09:50:30 leaves 9.5 minutes, so the result is DueSoon with 10.
        if (untilDue > TimeSpan.Zero)
        {
            return new TimedTaskState(
                TimedTaskStatus.DueSoon,
                scheduledAt,
                Math.Max(1, (int)Math.Ceiling(untilDue.TotalMinutes)),
                0);
        }

        var late = now - scheduledAt;

        // The first minute at or after the scheduled time is Due. After that the task is Overdue,
        // with minutes rounded down: at 10:02:40 it is Overdue by 2.
        if (late < TimeSpan.FromMinutes(1))
        {
            return new TimedTaskState(
                TimedTaskStatus.Due,
                scheduledAt,
                0,
                0);
        }

        return new TimedTaskState(
            TimedTaskStatus.Overdue,
            scheduledAt,
            0,
            Math.Max(1, (int)Math.Floor(late.TotalMinutes)));
    }
    /// <summary>
    /// `GetUtcOffset` treats an Unspecified time as a time in that zone, so the offset matches the
    /// date itself and daylight-saving changes are respected.
    /// </summary>
    private DateTimeOffset CreateLocalDateTime(DateOnly date, TimeOnly time)
    {
        var unspecified = DateTime.SpecifyKind(date.ToDateTime(time), DateTimeKind.Unspecified);
        var offset = _timeProvider.LocalTimeZone.GetUtcOffset(unspecified);
        return new DateTimeOffset(unspecified, offset);
    }
}
