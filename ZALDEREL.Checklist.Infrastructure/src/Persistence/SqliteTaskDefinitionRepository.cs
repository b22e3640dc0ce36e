/*
 * Reads and writes task definitions scoped to the location id from the current location context.
 * Each public method opens its own context from the database factory and disposes it on return.
 * Reads use no tracking. Writes validate the assigned employee, then queue an outbox entry through
 * SqliteStoreSyncOutboxSupport with the optional session context, then call SaveChanges once, so
 * the entity change and its outbox entry are saved together. Date scheduling works in three steps:
 * a SQL filter for candidates, in-memory monthly cycle math with MonthlyTaskWindow, and a final
 * per-task predicate.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Scheduling;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;
using Microsoft.EntityFrameworkCore;
namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>SQLite repository for task definitions of the current store location.</summary>
public sealed class SqliteTaskDefinitionRepository(
    SqliteChecklistDatabase database,
    ICurrentLocationContext currentLocation,
    IOnlineSessionContext? sessionContext = null) : ITaskDefinitionRepository
{
    /// <summary>
    /// Results are sorted by day block, display order, then name. Inactive tasks are always
    /// returned. Soft-deleted rows are returned only when includeArchived is true.
    /// </summary>
    public async Task<IReadOnlyList<TaskDefinition>> GetAllAsync(
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();

        return await db.TaskDefinitions
            .AsNoTracking()
            .Where(task => task.StoreLocationId == currentLocation.LocationId &&
                (includeArchived || !task.IsDeleted))
            .OrderBy(task => task.DayBlock)
            .ThenBy(task => task.DisplayOrder)
            .ThenBy(task => task.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Загружает только задачи текущей точки, выполнимые в указанную рабочую дату.
    /// Выполненные разовые задачи не загружаются; месячная задача скрывается,
    /// если в её текущем цикле уже есть выполнение.
    /// </summary>
    public async Task<IReadOnlyList<TaskDefinition>> GetScheduledForDateAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // The SQL filter keeps active, non-deleted tasks of the current location. A one-time task
        // is dropped if it has any completed execution on any date. Weekly, monthly and due-date
        // checks are left to the in-memory predicate.
        var candidates = await db.TaskDefinitions
            .AsNoTracking()
            .Where(task => task.StoreLocationId == currentLocation.LocationId &&
                !task.IsDeleted && task.IsActive &&
                (task.ScheduleType != TaskScheduleType.OneTime ||
                 !db.TaskExecutions.Any(execution =>
                     execution.TaskDefinitionId == task.Id && execution.Completed)))
            .ToListAsync(cancellationToken);

        // Only monthly tasks whose TryGetCycle succeeds for workDate become keys, so TryGetCycle
        // runs twice for each of them: once to filter and once to read start and end. A monthly
        // task with no cycle on this date is absent from the dictionary, and the predicate then
        // rejects it.
        var monthlyCycles = candidates
            .Where(task => task.ScheduleType == TaskScheduleType.Monthly &&
                MonthlyTaskWindow.TryGetCycle(
                    workDate, task.ScheduledDayOfMonth, task.MonthlyWindowDays,
                    out _, out _))
            .ToDictionary(
                task => task.Id,
                task =>
                {
                    MonthlyTaskWindow.TryGetCycle(
                        workDate, task.ScheduledDayOfMonth, task.MonthlyWindowDays,
                        out var start, out var end);
                    return (start, end);
                });

        // When no monthly task has a cycle, the executions query is skipped and the empty set is
        // used.
        var monthlyIds = monthlyCycles.Keys.ToList();
        var completedMonthly = new HashSet<(Guid TaskDefinitionId, DateOnly WorkDate)>();
        if (monthlyIds.Count > 0)
        {
            // Completions dated after workDate are excluded. A completion later in the cycle
            // therefore does not hide the task when an earlier date is viewed.
            var completed = await db.TaskExecutions
                .AsNoTracking()
                .Where(execution => monthlyIds.Contains(execution.TaskDefinitionId) &&
                    execution.Completed && execution.WorkDate <= workDate)
                .Select(execution => new { execution.TaskDefinitionId, execution.WorkDate })
                .ToListAsync(cancellationToken);
            completedMonthly = completed
                .Select(execution => (execution.TaskDefinitionId, execution.WorkDate))
                .ToHashSet();
        }

        // Daily tasks always pass and weekly tasks pass on a matching day of week. A monthly task
        // passes if no loaded completion falls inside its cycle, with both ends inclusive: for a
        // cycle from the 5th to the 11th, a completion on the 8th hides it for the 10th. A
        // one-time task passes when its date is on or before workDate, so an overdue task keeps
        // showing until it is completed. A missing date or an unknown schedule type fails. Here
        // the third sort key is ScheduledTime, not Name.
        return candidates
            .Where(task => IsScheduledForDate(task, workDate, monthlyCycles,
                completedMonthly))
            .OrderBy(task => task.DayBlock)
            .ThenBy(task => task.DisplayOrder)
            .ThenBy(task => task.ScheduledTime)
            .ToList();
    }

    /// <summary>
    /// Archived rows are returned too. The result is null when the id exists only under another
    /// location.
    /// </summary>
    public async Task<TaskDefinition?> GetByIdAsync(
        Guid taskDefinitionId,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();

        return await db.TaskDefinitions
            .AsNoTracking()
            .SingleOrDefaultAsync(task => task.Id == taskDefinitionId &&
                task.StoreLocationId == currentLocation.LocationId,
                cancellationToken);
    }
    /// <summary>
    /// The next order is 10 above the highest order among non-deleted tasks in the block. For
    /// orders 10, 20 and 30 it returns 40; for an empty block, (0) + 10 gives 10.
    /// </summary>
    public async Task<int> GetNextDisplayOrderAsync(
        TaskDayBlock dayBlock,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();

        var max = await db.TaskDefinitions
            .Where(task => task.StoreLocationId == currentLocation.LocationId &&
                !task.IsDeleted &&
                task.DayBlock == dayBlock)
            .MaxAsync(task => (int?)task.DisplayOrder, cancellationToken);

        return (max ?? 0) + 10;
    }

    public async Task AddAsync(
        TaskDefinition taskDefinition,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // The caller's location is overwritten with the current one before validation, so the
        // employee's access is checked against this location.
        taskDefinition.StoreLocationId = currentLocation.LocationId;
        await ValidateAssignmentAsync(db, taskDefinition, cancellationToken);
        db.TaskDefinitions.Add(taskDefinition);
        // The outbox entry is queued before the single save, so the new row and its sync record
        // are written together.
        await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(
            db, sessionContext, taskDefinition, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(
        TaskDefinition taskDefinition,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();

        // The row is loaded with tracking so the assignments below are saved as updates. There is
        // no IsDeleted filter here, so archived tasks can still be edited. A row in another
        // location counts as not found.
        var existing = await db.TaskDefinitions.SingleOrDefaultAsync(task =>
            task.Id == taskDefinition.Id &&
            task.StoreLocationId == currentLocation.LocationId, cancellationToken)
            ?? throw new InvalidOperationException("Задача не найдена.");
        // Validation runs before the type check, so an invalid assignment is reported first.
        await ValidateAssignmentAsync(db, taskDefinition, cancellationToken);

        // Исторические выполнения привязаны к ExecutionType задачи. Менять тип в той же
        // записи — подмена смысла прошлых данных; для нового типа нужна новая задача.
        if (existing.ExecutionType != taskDefinition.ExecutionType &&
            (existing.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text ||
             taskDefinition.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text))
        {
            // This is reached when the type changes and either the old or the new type is Number
            // or Text. A change between two other types passes.
            throw new InvalidOperationException(
                "Для другого типа показателя создайте новую задачу. История существующей задачи сохранена.");
        }

        // Only editable fields are copied. StoreLocationId, IsDeleted and ArchivedAtUtc keep their
        // stored values.
        existing.AssignedEmployeeId = taskDefinition.AssignedEmployeeId;
        existing.Name = taskDefinition.Name;
        existing.Description = taskDefinition.Description;
        existing.IsActive = taskDefinition.IsActive;
        existing.DisplayOrder = taskDefinition.DisplayOrder;
        existing.DayBlock = taskDefinition.DayBlock;
        existing.ExecutionType = taskDefinition.ExecutionType;
        existing.MetricUnit = taskDefinition.MetricUnit;
        existing.NumberAllowsFraction = taskDefinition.NumberAllowsFraction;
        existing.NumberMinimum = taskDefinition.NumberMinimum;
        existing.NumberMaximum = taskDefinition.NumberMaximum;
        existing.AnswerRequired = taskDefinition.AnswerRequired;
        existing.TextMaxLength = taskDefinition.TextMaxLength;
        existing.ScheduleType = taskDefinition.ScheduleType;
        existing.ScheduledTime = taskDefinition.ScheduledTime;
        existing.ScheduledDayOfWeek = taskDefinition.ScheduledDayOfWeek;
        existing.ScheduledDayOfMonth = taskDefinition.ScheduledDayOfMonth;
        existing.MonthlyWindowDays = taskDefinition.MonthlyWindowDays;
        existing.OneTimeDate = taskDefinition.OneTimeDate;
        existing.UpdatedAtUtc = taskDefinition.UpdatedAtUtc;
        await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(
            db, sessionContext, existing, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Фильтр шаблонов задач на дату — чистый предикат.
    /// </summary>
    private static bool IsScheduledForDate(
        TaskDefinition task,
        DateOnly workDate,
        IReadOnlyDictionary<Guid, (DateOnly Start, DateOnly End)> monthlyCycles,
        IReadOnlySet<(Guid TaskDefinitionId, DateOnly WorkDate)> completedMonthly) =>
        task.ScheduleType switch
        {
            TaskScheduleType.Daily => true,
            TaskScheduleType.Weekly => task.ScheduledDayOfWeek == workDate.DayOfWeek,
            TaskScheduleType.Monthly =>
                monthlyCycles.TryGetValue(task.Id, out var cycle) &&
                !completedMonthly.Any(execution => execution.TaskDefinitionId == task.Id &&
                    execution.WorkDate >= cycle.Start && execution.WorkDate <= cycle.End),
            TaskScheduleType.OneTime => task.OneTimeDate is { } dueDate && dueDate <= workDate,
            _ => false
        };
    /// <summary>
    /// Archived tasks are not matched here, so toggling an archived task throws "not found".
    /// </summary>
    public async Task SetActiveAsync(
        Guid taskDefinitionId,
        bool isActive,
        DateTime updatedAtUtc,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();

        var taskDefinition = await db.TaskDefinitions.SingleOrDefaultAsync(item =>
            item.Id == taskDefinitionId &&
            item.StoreLocationId == currentLocation.LocationId &&
            !item.IsDeleted, cancellationToken)
            ?? throw new InvalidOperationException("Задача не найдена.");

        // Only the flag and the timestamp change. The outbox entry is queued from this tracked
        // instance.
        taskDefinition.IsActive = isActive;
        taskDefinition.UpdatedAtUtc = updatedAtUtc;
        await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(
            db, sessionContext, taskDefinition, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The archive is a soft delete: the row stays, so executions that reference it remain.
    /// </summary>
    public async Task ArchiveAsync(
        Guid taskDefinitionId,
        DateTime archivedAtUtc,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();

        var taskDefinition = await db.TaskDefinitions.SingleOrDefaultAsync(item =>
            item.Id == taskDefinitionId &&
            item.StoreLocationId == currentLocation.LocationId &&
            !item.IsDeleted, cancellationToken)
            ?? throw new InvalidOperationException("Задача не найдена.");

        // Clearing IsActive along with setting IsDeleted removes the task from both the date
        // schedule and the default GetAllAsync list. UpdatedAtUtc equals the archive time.
        taskDefinition.IsDeleted = true;
        taskDefinition.IsActive = false;
        taskDefinition.ArchivedAtUtc = archivedAtUtc;
        taskDefinition.UpdatedAtUtc = archivedAtUtc;
        await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(
            db, sessionContext, taskDefinition, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Назначенный сотрудник обязан быть активным и допущенным к торговой точке задачи.
    /// </summary>
    private static async Task ValidateAssignmentAsync(
        ChecklistDbContext db,
        TaskDefinition taskDefinition,
        CancellationToken cancellationToken)
    {
        // A task with no assigned employee skips the check.
        if (taskDefinition.AssignedEmployeeId is not { } employeeId)
        {
            return;
        }

        // This passes only if the employee has a link row for the task's location and also an
        // active employee record. Both checks run in one SQL query through the nested Any. A
        // missing employee row gives false and leads to the exception below.
        var assigned = await db.EmployeeStoreLocations.AnyAsync(assignment =>
            assignment.EmployeeId == employeeId &&
            assignment.StoreLocationId == taskDefinition.StoreLocationId &&
            db.Employees.Any(employee => employee.Id == employeeId && employee.IsActive),
            cancellationToken);

        if (!assigned)
        {
            throw new InvalidOperationException(
                "Назначенный сотрудник не имеет доступа к торговой точке задачи.");
        }
    }
}
