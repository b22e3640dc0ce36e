/*
 * Reads and saves temperature and humidity readings for the current store location. A reading
 * belongs to that location when its TaskDefinitionId points to a task definition whose
 * StoreLocationId equals currentLocation.LocationId. Each read opens its own context and queries
 * without tracking. Every save passes through one semaphore-guarded method. Inside one transaction
 * it checks the task, rejects a second reading for the same day block and date, and applies the
 * one-time and monthly rules. It then adds the reading, inserts or updates the completion, stamps
 * the history snapshot, queues outbox entries and, for a one-time task, archives it.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Scheduling;
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>
/// currentEmployee and onlineSession are optional. With no employee context, the completion and
/// snapshot get a null employee id, and the employee name lookup is skipped.
/// </summary>
public sealed class SqliteTemperatureHumidityReadingRepository(
    SqliteChecklistDatabase database,
    ICurrentLocationContext currentLocation,
    ICurrentEmployeeContext? currentEmployee = null,
    IOnlineSessionContext? onlineSession = null) : ITemperatureHumidityReadingRepository
{
    /// <summary>
    /// Returns the readings for one work date, oldest first. Id breaks ties between equal
    /// RecordedAtUtc values, so the order is stable. The result is an empty list when there are no
    /// matches.
    /// </summary>
    public async Task<IReadOnlyList<TemperatureHumidityReading>> GetForDateAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        return await db.TemperatureHumidityReadings
            .AsNoTracking()
            .Where(reading => reading.WorkDate == workDate &&
                              db.TaskDefinitions.Any(task => task.Id == reading.TaskDefinitionId &&
                                                           task.StoreLocationId == currentLocation.LocationId))
            .OrderBy(reading => reading.RecordedAtUtc)
            .ThenBy(reading => reading.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Both bounds are inclusive. Results are newest first by work date, then by time, then by Id.
    /// If fromWorkDate is later than throughWorkDate, no row can match and the list is empty.
    /// </summary>
    public async Task<IReadOnlyList<TemperatureHumidityReading>> GetForDateRangeAsync(
        DateOnly fromWorkDate,
        DateOnly throughWorkDate,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        return await db.TemperatureHumidityReadings
            .AsNoTracking()
            .Where(reading => reading.WorkDate >= fromWorkDate &&
                              reading.WorkDate <= throughWorkDate &&
                              db.TaskDefinitions.Any(task => task.Id == reading.TaskDefinitionId &&
                                                           task.StoreLocationId == currentLocation.LocationId))
            .OrderByDescending(reading => reading.WorkDate)
            .ThenByDescending(reading => reading.RecordedAtUtc)
            .ThenByDescending(reading => reading.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Looks across all dates at this location and returns the reading with the greatest
    /// RecordedAtUtc, using the highest Id on ties. Returns null when the location has no readings.
    /// </summary>
    public async Task<TemperatureHumidityReading?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        return await db.TemperatureHumidityReadings
            .AsNoTracking()
            .Where(reading => db.TaskDefinitions.Any(task => task.Id == reading.TaskDefinitionId &&
                                                             task.StoreLocationId == currentLocation.LocationId))
            .OrderByDescending(reading => reading.RecordedAtUtc)
            .ThenByDescending(reading => reading.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Only lets one save run at a time through this repository instance. Other instances are not
    /// held back by it.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public async Task SaveWithCompletionAsync(
        TemperatureHumidityReading reading,
        TaskExecution completion,
        CancellationToken cancellationToken = default)
    {
        // This check runs before waiting on the gate, so a mismatched pair fails straight away and
        // never takes the semaphore.
        if (reading.TaskDefinitionId != completion.TaskDefinitionId || reading.WorkDate != completion.WorkDate)
            throw new InvalidOperationException("Показания и выполнение относятся к разным задачам или датам.");

        // WaitAsync sits outside the try block. If cancellation stops the wait, the finally block
        // never runs, and no Release happens for a gate that was never taken.
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            await SaveLockedAsync(reading, completion, cancellationToken);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async Task SaveLockedAsync(
        TemperatureHumidityReading reading,
        TaskExecution completion,
        CancellationToken cancellationToken)
    {
        await using var db = database.CreateContext();
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // The task is loaded with tracking. That lets the one-time archive changes near the end be
        // saved by the same SaveChangesAsync call.
        var task = await db.TaskDefinitions.SingleOrDefaultAsync(definition =>
            definition.Id == reading.TaskDefinitionId &&
            definition.StoreLocationId == currentLocation.LocationId, cancellationToken);
        if (task is null)
            throw new InvalidOperationException("Задача текущей торговой точки не найдена.");

        if (task.ExecutionType != TaskExecutionType.TemperatureHumidity)
            throw new InvalidOperationException("Задача не предназначена для температуры и влажности.");

        // The duplicate check works per day block, not per task. Any reading on the same work date
        // for any task at this location with the same DayBlock counts. For example, if morning
        // task A already has a reading on date D, saving one for morning task B on D throws,
        // carrying the newest such reading.
        var duplicate = await db.TemperatureHumidityReadings
            .AsNoTracking()
            .Join(db.TaskDefinitions.AsNoTracking(),
                candidate => candidate.TaskDefinitionId,
                definition => definition.Id,
                (candidate, definition) => new { candidate, definition })
            .Where(item => item.definition.StoreLocationId == currentLocation.LocationId &&
                           item.definition.DayBlock == task.DayBlock &&
                           item.candidate.WorkDate == reading.WorkDate)
            .OrderByDescending(item => item.candidate.RecordedAtUtc)
            .ThenByDescending(item => item.candidate.Id)
            .Select(item => item.candidate)
            .FirstOrDefaultAsync(cancellationToken);
        if (duplicate is not null)
            throw new TemperatureHumidityAlreadyRecordedException(duplicate);

        // A one-time task needs a OneTimeDate that is not later than the work date. With
        // OneTimeDate on the 10th, a reading for the 9th throws, while readings for the 10th or
        // the 12th pass.
        if (task.ScheduleType == TaskScheduleType.OneTime &&
            (task.OneTimeDate is null || task.OneTimeDate > reading.WorkDate))
        {
            throw new InvalidOperationException("Разовая задача недоступна для выбранной рабочей даты.");
        }

        // A one-time task counts as closed once it is deleted or inactive, or once it has a
        // completed execution on any date at all.
        if (task.ScheduleType == TaskScheduleType.OneTime &&
            (task.IsDeleted ||
             !task.IsActive ||
             await db.TaskExecutions.AnyAsync(
                 item => item.TaskDefinitionId == task.Id && item.Completed,
                 cancellationToken)))
        {
            throw new InvalidOperationException("Разовая задача уже закрыта.");
        }

        if (task.ScheduleType == TaskScheduleType.Monthly)
        {
            if (!MonthlyTaskWindow.TryGetCycle(reading.WorkDate, task.ScheduledDayOfMonth, task.MonthlyWindowDays,
                    out var cycleStart, out var cycleEnd))
            {
                throw new InvalidOperationException("Месячная задача недоступна для выбранной рабочей даты.");
            }

            // Only completions on other dates inside the cycle block the save. A completion on
            // this same work date is allowed, and the upsert below overwrites it.
            if (await db.TaskExecutions.AnyAsync(
                    item => item.TaskDefinitionId == task.Id &&
                            item.Completed &&
                            item.WorkDate >= cycleStart &&
                            item.WorkDate <= cycleEnd &&
                            item.WorkDate != reading.WorkDate,
                    cancellationToken))
            {
                throw new InvalidOperationException("Месячная задача уже выполнена в текущем окне.");
            }
        }

        // The name lookup runs before anything is added. An employee who lacks access makes the
        // save throw with nothing staged.
        var currentEmployeeId = currentEmployee?.EmployeeId;
        var currentEmployeeName = await GetCompletedByNameAsync(db, currentEmployeeId, cancellationToken);
        completion.CompletedByEmployeeId = currentEmployeeId;
        db.TemperatureHumidityReadings.Add(reading);

        // This is an upsert keyed by task and work date. An existing row is marked completed and
        // takes the new timestamps and employee. Otherwise the passed completion is added. In both
        // cases existingCompletion ends up as the tracked row that goes to the outbox.
        var existingCompletion = await db.TaskExecutions.SingleOrDefaultAsync(item =>
            item.TaskDefinitionId == completion.TaskDefinitionId &&
            item.WorkDate == completion.WorkDate, cancellationToken);
        if (existingCompletion is null)
        {
            db.TaskExecutions.Add(completion);
            existingCompletion = completion;
        }
        else
        {
            existingCompletion.Completed = true;
            existingCompletion.CompletedAtUtc = completion.CompletedAtUtc;
            existingCompletion.CompletedAtUtcOffsetMinutes = completion.CompletedAtUtcOffsetMinutes;
            existingCompletion.CompletedByEmployeeId = currentEmployeeId;
            existingCompletion.UpdatedAtUtc = completion.UpdatedAtUtc;
        }

        // This ensures a snapshot exists, then reads it back to stamp who completed the task and
        // the employee's name at that moment.
        await SqliteTaskHistorySnapshotRepository.EnsureTaskSnapshotAsync(
            db,
            task,
            completion.WorkDate,
            completion.UpdatedAtUtc,
            currentEmployeeId,
            cancellationToken);
        var historySnapshot = await db.TaskHistorySnapshots.SingleOrDefaultAsync(
            item => item.TaskDefinitionId == completion.TaskDefinitionId &&
                    item.WorkDate == completion.WorkDate,
            cancellationToken);
        // If no snapshot is found, the stamp is skipped and the save carries on.
        if (historySnapshot is not null)
        {
            historySnapshot.CompletedByEmployeeId = currentEmployeeId;
            historySnapshot.CompletedByEmployeeNameSnapshot = currentEmployeeName;
            historySnapshot.UpdatedAtUtc = completion.UpdatedAtUtc;
        }

        await SqliteStoreSyncOutboxSupport.EnqueueClimateAsync(
            db,
            onlineSession,
            reading,
            existingCompletion,
            cancellationToken);
        if (task.ScheduleType == TaskScheduleType.OneTime)
        {
            task.IsActive = false;
            task.IsDeleted = true;
            task.ArchivedAtUtc = completion.CompletedAtUtc;
            // One tick is added so the task's UpdatedAtUtc is strictly later than the completion's
            // UpdatedAtUtc.
            task.UpdatedAtUtc = completion.UpdatedAtUtc.AddTicks(1);
            await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(
                db,
                onlineSession,
                task,
                cancellationToken);
        }

        // The transaction commits only after SaveChangesAsync succeeds. Any exception before this
        // point disposes the transaction uncommitted.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Gives the display name of the current employee, which must be active and assigned to the
    /// current location. Throws if the employee is unknown, inactive or unassigned.
    /// </summary>
    private async Task<string?> GetCompletedByNameAsync(
        ChecklistDbContext db,
        Guid? employeeId,
        CancellationToken cancellationToken)
    {
        // When there is no employee id, it returns null without querying, and the snapshot name is
        // cleared to null.
        if (employeeId is null)
            return null;

        var employee = await db.Employees
            .AsNoTracking()
            .SingleOrDefaultAsync(item =>
                item.Id == employeeId.Value &&
                item.IsActive &&
                db.EmployeeStoreLocations.Any(assignment =>
                    assignment.EmployeeId == item.Id &&
                    assignment.StoreLocationId == currentLocation.LocationId),
                cancellationToken);
        if (employee is null)
            throw new InvalidOperationException("Текущий сотрудник не имеет доступа к торговой точке задачи.");

        return employee.DisplayName;
    }
}
