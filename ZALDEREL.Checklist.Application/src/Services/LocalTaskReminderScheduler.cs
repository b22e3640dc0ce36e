using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Decides the reminders for the day's timed tasks: one open reminder at a time, for the earliest
/// task that is due and not done. Snoozing brings it back after ten minutes; opening the checklist
/// or closing it ends that task's reminders for the day.
/// </summary>
public sealed class LocalTaskReminderScheduler(
    ITimedTaskStateService timedTaskStates,
    TimeProvider timeProvider) : ITaskReminderScheduler
{
    public static readonly TimeSpan SnoozeInterval = TimeSpan.FromMinutes(10);
    private readonly object _gate = new();
    /// <summary>
    /// Per task, the number of times it became the active reminder today. This number goes into the
    /// notification, so the third showing carries 3.
    /// </summary>
    private readonly Dictionary<Guid, int> _reminderCounts = [];
    private readonly Dictionary<Guid, DateTimeOffset> _snoozedUntil = [];
    private readonly HashSet<Guid> _finished = [];
    /// <summary>
    /// Null before the first Evaluate and after Reset, so the first snapshot after either is never
    /// treated as a change of date.
    /// </summary>
    private DateOnly? _workDate;
    private Guid? _active;

    public TaskReminderEvaluation Evaluate(TodayChecklistSnapshot snapshot)
    {
        lock (_gate)
        {
            Guid? toClose = null;
            var workDateChanged = _workDate is not null && _workDate != snapshot.WorkDate;
            if (workDateChanged)
            {
                // ResetState drops _active, so the previous day's open reminder is kept here to be
                // closed by the caller.
                toClose = _active;
                ResetState();
            }

            _workDate = snapshot.WorkDate;
            if (_active is { } active)
            {
                // The open reminder stays until its task is done or leaves the checklist.
                if (snapshot.Tasks.Any(task => task.Id == active && !task.IsCompleted))
                    return new TaskReminderEvaluation(null, toClose, workDateChanged);
                toClose = active;
                _active = null;
            }

            // Snoozes end in UTC. A snooze that ends exactly now lets the task remind again,
            // because only a later end time skips it.
            var now = timeProvider.GetUtcNow();
            // Only timed tasks can remind. OrderBy is stable, so tasks with the same time keep
            // their snapshot order.
            var due = snapshot.Tasks
                .Where(task => task.ScheduledTime is not null
                    && !task.IsCompleted
                    && !_finished.Contains(task.Id)
                    && !(_snoozedUntil.TryGetValue(task.Id, out var until) && until > now)
                    && timedTaskStates.GetState(task, snapshot.WorkDate).Status is TimedTaskStatus.Due or TimedTaskStatus.Overdue)
                .OrderBy(task => task.ScheduledTime)
                .FirstOrDefault();
            if (due is null)
                return new TaskReminderEvaluation(null, toClose, workDateChanged);

            _active = due.Id;
            // Every activation adds one, so a task that returns after a snooze gets the next
            // number.
            var number = _reminderCounts[due.Id] = _reminderCounts.GetValueOrDefault(due.Id) + 1;
            return new TaskReminderEvaluation(
                new TaskReminderNotification(due.Id, snapshot.WorkDate, due.Name, due.ScheduledTime!.Value, number,
                    string.IsNullOrWhiteSpace(due.Description) ? null : due.Description),
                toClose,
                workDateChanged);
        }
    }

    public void CompleteActiveReminder(Guid taskDefinitionId, TaskReminderAction action)
    {
        lock (_gate)
        {
            // The action is recorded even when the task is not the active one.
            if (_active == taskDefinitionId)
                _active = null;
            // Every action other than a snooze ends the task's reminders until the date changes or
            // Reset.
            if (action == TaskReminderAction.SnoozeTenMinutes)
                _snoozedUntil[taskDefinitionId] = timeProvider.GetUtcNow() + SnoozeInterval;
            else
                _finished.Add(taskDefinitionId);
        }
    }

    public void Reset()
    {
        lock (_gate)
            ResetState();
    }

    private void ResetState()
    {
        _workDate = null;
        _active = null;
        _reminderCounts.Clear();
        _snoozedUntil.Clear();
        _finished.Clear();
    }
}
