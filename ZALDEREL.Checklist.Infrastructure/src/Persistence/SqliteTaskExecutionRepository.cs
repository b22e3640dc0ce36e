/*
 * Records and reads per-day task executions in a SQLite-backed EF Core context, always limited to
 * the current store location. Each write opens its own context and transaction and validates the
 * task's schedule before changing anything. It then upserts the execution row for the task and
 * work date and ensures a history snapshot exists, stamping it with the employee. Sync outbox
 * entries are queued, and a completed one-time task is archived before saving and committing.
 * Plain done marks are refused for number and text metric tasks; those go through the metric path,
 * which validates the value against snapshot or task settings.
 */
using System.Threading;
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Scheduling;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>
/// When no employee context is supplied, employeeId stays null, no name lookup runs, and executions
/// and snapshots are written without a completer.
/// </summary>
public sealed class SqliteTaskExecutionRepository(
    SqliteChecklistDatabase database,
    ICurrentLocationContext currentLocation,
    ICurrentEmployeeContext? currentEmployee = null,
    IOnlineSessionContext? onlineSession = null) : ITaskExecutionRepository
{
    /// <summary>
    /// Location scoping uses a correlated subquery on TaskDefinitions, so executions on the same
    /// date for other locations' tasks are left out; rows are untracked and the list is empty when
    /// nothing matches.
    /// </summary>
    public async Task<IReadOnlyList<TaskExecution>> GetForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        return await db.TaskExecutions
            .AsNoTracking()
            .Where(execution => execution.WorkDate == workDate &&
                                db.TaskDefinitions.Any(task => task.Id == execution.TaskDefinitionId &&
                                                               task.StoreLocationId == currentLocation.LocationId))
            .ToListAsync(cancellationToken);
    }

    public async Task SetCompletionAsync(Guid taskDefinitionId, DateOnly workDate, bool completed, DateTimeOffset changedAt, CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // Every check below throws before SaveChanges, so a rejected call disposes the transaction
        // uncommitted and stores nothing.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        var task = await db.TaskDefinitions.SingleOrDefaultAsync(item => item.Id == taskDefinitionId && item.StoreLocationId == currentLocation.LocationId, cancellationToken)
                   ?? throw new InvalidOperationException("Задача текущей торговой точки не найдена.");

        // A one-time task can be marked only on or after its OneTimeDate: with OneTimeDate on the
        // 10th, a workDate of the 9th throws, and a missing date throws too.
        if (task.ScheduleType == TaskScheduleType.OneTime &&
            (task.OneTimeDate is not { } oneTimeDate || oneTimeDate > workDate))
        {
            throw new InvalidOperationException("Разовая задача недоступна для выбранной рабочей даты.");
        }

        // An archived or inactive one-time task, or one with a completed execution on any date,
        // rejects further marks, unmarking included.
        if (task.ScheduleType == TaskScheduleType.OneTime)
        {
            var closed = task.IsDeleted || !task.IsActive || await db.TaskExecutions
                .AnyAsync(item => item.TaskDefinitionId == taskDefinitionId && item.Completed, cancellationToken);
            if (closed) throw new InvalidOperationException("Разовая задача уже закрыта.");
        }

        // The cycle check runs only when completing, so unmarking is allowed anywhere; the same
        // workDate is excluded so re-marking that day's own row does not count as a prior
        // completion.
        if (completed && task.ScheduleType == TaskScheduleType.Monthly)
        {
            if (!MonthlyTaskWindow.TryGetCycle(workDate, task.ScheduledDayOfMonth, task.MonthlyWindowDays, out
                    var cycleStart,
                    out var cycleEnd))
                throw new InvalidOperationException("Месячная задача недоступна для выбранной рабочей даты.");

            var completedInCycle = await db.TaskExecutions.AnyAsync(
                item => item.TaskDefinitionId == taskDefinitionId &&
                        item.Completed &&
                        item.WorkDate >= cycleStart &&
                        item.WorkDate <= cycleEnd &&
                        item.WorkDate != workDate, cancellationToken);
            if (completedInCycle)
                throw new InvalidOperationException("Месячная задача уже выполнена в текущем окне.");
        }

        // Unmarking passes a null employee, so the execution and snapshot lose their completer;
        // when completing, the name lookup throws if the employee is inactive or not assigned
        // here, aborting the mark.
        var employeeId = completed ? currentEmployee?.EmployeeId : null;
        var completedByName = await GetCompletedByNameAsync(db, employeeId, cancellationToken);
        // The execution is keyed on task and work date; SingleOrDefaultAsync throws if more than
        // one row matches.
        var execution = await db.TaskExecutions.SingleOrDefaultAsync(
            item => item.TaskDefinitionId == taskDefinitionId && item.WorkDate == workDate, cancellationToken);
        if (execution is null)
        {
            execution = new TaskExecution
            {
                Id = Guid.NewGuid(),
                TaskDefinitionId = task.Id,
                WorkDate = workDate,
                CreatedAtUtc = changedAt.UtcDateTime
            };
            db.TaskExecutions.Add(execution);
        }

        // Besides the task's current type, stored answers and the date's snapshot type are
        // checked, so a task switched away from a metric type still cannot be plainly checked off
        // for a date recorded as a metric.
        var isMetric = task.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text ||
                       execution.NumberAnswer is not null ||
                       execution.TextAnswer is not null ||
                       await db.TaskHistorySnapshots.AnyAsync(
                           item => item.TaskDefinitionId == taskDefinitionId &&
                                   item.WorkDate == workDate &&
                                   (item.ExecutionType == TaskExecutionType.Number ||
                                    item.ExecutionType == TaskExecutionType.Text),
                           cancellationToken);
        if (isMetric)
            throw new InvalidOperationException("Показатель нельзя изменить обычной отметкой выполнения.");

        execution.Completed = completed;
        // UTC time plus offset minutes from changedAt let the store-local completion time be
        // rebuilt; both are cleared on unmarking.
        execution.CompletedAtUtc = completed ? changedAt.UtcDateTime : null;
        execution.CompletedAtUtcOffsetMinutes = completed ? StoreLocalTimestamp.GetOffsetMinutes(changedAt) : null;
        execution.CompletedByEmployeeId = employeeId;
        execution.UpdatedAtUtc = changedAt.UtcDateTime;
        await SqliteTaskHistorySnapshotRepository.EnsureTaskSnapshotAsync(db, task, workDate, changedAt.UtcDateTime, employeeId, cancellationToken);

        // When a stored snapshot for the date is returned, its completer id, name and update time
        // follow the current mark.
        var snapshot = await db.TaskHistorySnapshots.SingleOrDefaultAsync(
            item => item.TaskDefinitionId == taskDefinitionId && item.WorkDate == workDate, cancellationToken);
        if (snapshot is not null)
        {
            snapshot.CompletedByEmployeeId = employeeId;
            snapshot.CompletedByEmployeeNameSnapshot = completedByName;
            snapshot.UpdatedAtUtc = changedAt.UtcDateTime;
        }

        TaskCompletionTrace.Mark(CompletionStage.ServerPersist, CompletionStep.Started);
        await SqliteStoreSyncOutboxSupport.EnqueueTaskCompletionAsync(
            db,
            onlineSession,
            execution,
            cancellationToken);
        TaskCompletionTrace.Mark(CompletionStage.ServerPersist, CompletionStep.OutboxQueued);
        // The one-time task is archived in the same transaction; UpdatedAtUtc is one tick later
        // than the execution's changedAt-based UpdatedAtUtc, and the changed definition is queued
        // for sync as well.
        if (task.ScheduleType == TaskScheduleType.OneTime && completed)
        {
            task.IsActive = false;
            task.IsDeleted = true;
            task.ArchivedAtUtc = changedAt.UtcDateTime;
            task.UpdatedAtUtc = changedAt.UtcDateTime.AddTicks(1);
            await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(db, onlineSession, task, cancellationToken);
        }
        TaskCompletionTrace.Mark(CompletionStage.SaveChanges, CompletionStep.Started);
        // Row changes and queued outbox entries are written by one SaveChanges and become visible
        // together on commit.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        TaskCompletionTrace.Mark(CompletionStage.ServerPersist, CompletionStep.Completed);
    }

    /// <summary>
    /// A metric answer always marks the execution completed. Location, employee and session are
    /// captured first so they can be compared just before saving.
    /// </summary>
    public async Task SaveMetricAnswerAsync(Guid taskDefinitionId, DateOnly workDate, decimal? numberAnswer, string? textAnswer, DateTimeOffset changedAt, CancellationToken cancellationToken = default)
    {
        var locationId = currentLocation.LocationId;
        var employeeId = currentEmployee?.EmployeeId;
        var session = onlineSession?.Session;
        await using var db = database.CreateContext();
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        var task = await db.TaskDefinitions.SingleOrDefaultAsync(
            item => item.Id == taskDefinitionId && item.StoreLocationId == locationId,
            cancellationToken)
            ?? throw new InvalidOperationException("Задача текущей торговой точки не найдена.");

        var execution = await db.TaskExecutions.SingleOrDefaultAsync(
            item => item.TaskDefinitionId == taskDefinitionId && item.WorkDate == workDate,
            cancellationToken);
        var snapshot = await db.TaskHistorySnapshots.SingleOrDefaultAsync(
            item => item.TaskDefinitionId == taskDefinitionId && item.WorkDate == workDate,
            cancellationToken);
        // The snapshot's type wins over the task's, and the two must agree: a snapshot of Number
        // with a task now set to Text throws.
        var executionType = snapshot?.ExecutionType ?? task.ExecutionType;
        if (executionType is not (TaskExecutionType.Number or TaskExecutionType.Text) || task.ExecutionType != executionType)
        {
            throw new InvalidOperationException("Тип задачи не поддерживает этот показатель.");
        }
        if (executionType == TaskExecutionType.Text)
        {
            // Trimming and turning blank into null makes whitespace-only text count as no answer
            // for the required check and storage.
            textAnswer = string.IsNullOrWhiteSpace(textAnswer) ? null : textAnswer.Trim();
        }

        // A completed answer is fixed: resubmitting identical values returns without writing, any
        // other value throws. This runs before the active and schedule checks, so an identical
        // resubmit succeeds even after a one-time task was archived.
        if (execution?.Completed == true)
        {
            if (execution.NumberAnswer == numberAnswer && execution.TextAnswer == textAnswer) return;
            throw new InvalidOperationException("Сохранённый ответ нельзя изменять. История сохранена.");
        }

        if (task.IsDeleted || !task.IsActive)
            throw new InvalidOperationException("Задача отключена или архивирована.");
        // Weekly tasks accept answers only on their scheduled day of week.
        if (task.ScheduleType == TaskScheduleType.Weekly && task.ScheduledDayOfWeek != workDate.DayOfWeek)
            throw new InvalidOperationException("Задача недоступна для выбранного дня.");
        if (task.ScheduleType == TaskScheduleType.OneTime)
        {
            var isClosed = task.OneTimeDate is not { } oneTimeDate || oneTimeDate > workDate ||
                           await db.TaskExecutions.AnyAsync(item => item.TaskDefinitionId == taskDefinitionId && item.Completed, cancellationToken);
            if (isClosed) throw new InvalidOperationException("Разовая задача недоступна или уже закрыта.");
        }
        // Any completed execution in the cycle blocks; a completed row for this same date has
        // already returned or thrown above, so in effect other dates in the window are what block
        // here.
        if (task.ScheduleType == TaskScheduleType.Monthly)
        {
            if (!MonthlyTaskWindow.TryGetCycle(workDate, task.ScheduledDayOfMonth, task.MonthlyWindowDays, out var cycleStart, out var cycleEnd)
                || await db.TaskExecutions.AnyAsync(item => item.TaskDefinitionId == taskDefinitionId && item.Completed && item.WorkDate >= cycleStart && item.WorkDate <= cycleEnd, cancellationToken))
                throw new InvalidOperationException("Месячная задача недоступна или уже выполнена в текущем окне.");
        }

        // Rules come from the snapshot when one exists, so a date is judged by the settings
        // captured for it. Minimum, maximum and unit use a ternary, so a null bound in the
        // snapshot means no bound rather than falling back to the task's.
        var required = snapshot?.AnswerRequired ?? task.AnswerRequired;
        var fraction = snapshot?.NumberAllowsFraction ?? task.NumberAllowsFraction;
        var minimum = snapshot is null ? task.NumberMinimum : snapshot.NumberMinimum;
        var maximum = snapshot is null ? task.NumberMaximum : snapshot.NumberMaximum;
        var maxLength = snapshot?.TextMaxLength ?? task.TextMaxLength;
        if (executionType == TaskExecutionType.Number)
        {
            // Number tasks reject any text; a null number is accepted when not required and yields
            // a completed execution with no value.
            if (textAnswer is not null || (required && numberAnswer is null))
            {
                throw new InvalidOperationException("Введите числовое значение.");
            }

            if (numberAnswer is not null)
            {
                var numberError = MetricTaskValidation.ValidateNumber(
                    numberAnswer.Value,
                    fraction,
                    minimum,
                    maximum,
                    snapshot is null ? task.MetricUnit : snapshot.MetricUnit);
                if (numberError is not null)
                {
                    throw new InvalidOperationException(numberError);
                }
            }
        }
        else if (numberAnswer is not null ||
                 (required && string.IsNullOrWhiteSpace(textAnswer)) ||
                 textAnswer?.Length > maxLength ||
                 maxLength is < 1 or > MetricTaskValidation.MaximumTextLength)
        {
            throw new InvalidOperationException("Некорректный текстовый ответ.");
        }

        // Throws when the employee is inactive or not assigned to this location; a null employee
        // yields a null name.
        var completedByName = await GetCompletedByNameAsync(db, employeeId, cancellationToken);
        if (execution is null)
        {
            execution = new TaskExecution
            {
                Id = Guid.NewGuid(),
                TaskDefinitionId = task.Id,
                WorkDate = workDate,
                CreatedAtUtc = changedAt.UtcDateTime
            };
            db.TaskExecutions.Add(execution);
        }
        execution.NumberAnswer = numberAnswer;
        execution.TextAnswer = textAnswer;
        execution.Completed = true;
        execution.CompletedAtUtc = changedAt.UtcDateTime;
        execution.CompletedAtUtcOffsetMinutes = StoreLocalTimestamp.GetOffsetMinutes(changedAt);
        execution.CompletedByEmployeeId = employeeId;
        execution.UpdatedAtUtc = changedAt.UtcDateTime;
        await SqliteTaskHistorySnapshotRepository.EnsureTaskSnapshotAsync(db, task, workDate, changedAt.UtcDateTime, employeeId, cancellationToken);
        // A snapshot added by EnsureTaskSnapshotAsync in this context is only tracked, not yet
        // stored, so it is looked up in the Local view to stamp the completer.
        if (snapshot is null)
        {
            snapshot = db.TaskHistorySnapshots.Local.SingleOrDefault(
                item => item.TaskDefinitionId == taskDefinitionId && item.WorkDate == workDate);
        }
        if (snapshot is not null)
        {
            snapshot.CompletedByEmployeeId = employeeId;
            snapshot.CompletedByEmployeeNameSnapshot = completedByName;
            snapshot.UpdatedAtUtc = changedAt.UtcDateTime;
        }
        // The comparison happens after all earlier awaits; if location, employee or session
        // changed meanwhile, it throws before anything is queued or saved.
        if (currentLocation.LocationId != locationId ||
            currentEmployee?.EmployeeId != employeeId ||
            onlineSession?.Session != session)
            throw new InvalidOperationException("Контекст доступа изменился. Ответ не сохранён.");

        // The queued metric entry carries the definition configuration computed from the snapshot
        // when present, otherwise from the task.
        await SqliteStoreSyncOutboxSupport.EnqueueMetricAnswerAsync(
            db,
            onlineSession,
            execution,
            (snapshot is null
                ? MetricDefinitionConfiguration.Compute(task)
                : MetricDefinitionConfiguration.Compute(snapshot)),
            cancellationToken);
        // Since a saved metric answer always completes the execution, a one-time task is archived
        // unconditionally here, with the same tick offset and sync entry as plain completion.
        if (task.ScheduleType == TaskScheduleType.OneTime)
        {
            task.IsActive = false;
            task.IsDeleted = true;
            task.ArchivedAtUtc = changedAt.UtcDateTime;
            task.UpdatedAtUtc = changedAt.UtcDateTime.AddTicks(1);
            await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(db, onlineSession, task, cancellationToken);
        }
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Resolves the completer's display name for snapshots, requiring an active employee assigned
    /// to the current location; otherwise it throws, which aborts the caller's whole write.
    /// </summary>
    private async Task<string?> GetCompletedByNameAsync(
        ChecklistDbContext db,
        Guid? employeeId,
        CancellationToken cancellationToken)
    {
        if (employeeId is null) return null;

        var employee = await db.Employees
            .AsNoTracking()
            .SingleOrDefaultAsync(
                item => item.Id == employeeId.Value
                        && item.IsActive
                        && db.EmployeeStoreLocations.Any(
                            assignment => assignment.EmployeeId == item.Id
                                          && assignment.StoreLocationId == currentLocation.LocationId),
                cancellationToken);

        return (employee ?? throw new InvalidOperationException("Текущий сотрудник не имеет доступа к торговой точке задачи."))
            .DisplayName;
    }
}
