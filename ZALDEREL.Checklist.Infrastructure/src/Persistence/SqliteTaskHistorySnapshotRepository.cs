/*
 * Keeps per-day copies of task definitions, called history snapshots, for the current store
 * location in a SQLite database through EF Core. Each public method opens its own short-lived
 * context from the database factory and limits rows to the current location by checking the linked
 * task definition. EnsureForDateAsync writes snapshots for one date from a given task list.
 * BackfillExistingFactsAsync creates snapshots for every date that already has executions or
 * temperature readings. EnsureTaskSnapshotAsync adds one snapshot to a caller's context without
 * saving it. Each snapshot copies the task's fields and the employees' display names as text, so
 * it keeps the values seen at capture time.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Scheduling;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteTaskHistorySnapshotRepository
    : ITaskHistorySnapshotRepository
{
    /// <summary>
    /// LocationId is read each time a query runs, not once in the constructor, so every query uses
    /// whatever location the context reports at that moment.
    /// </summary>
    private SqliteChecklistDatabase _database;
    private ICurrentLocationContext _currentLocation;

    public SqliteTaskHistorySnapshotRepository(
        SqliteChecklistDatabase database,
        ICurrentLocationContext currentLocation)
    {
        _database = database;
        _currentLocation = currentLocation;
    }

    /// <summary>
    /// Returns the snapshots for one date whose task definition belongs to the current location.
    /// The Any subquery also drops snapshots whose task definition row no longer exists. Results
    /// are ordered by day block, then display order, then scheduled time.
    /// </summary>
    public async Task<IReadOnlyList<TaskHistorySnapshot>> GetForDateAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();

        return await db.TaskHistorySnapshots
            .AsNoTracking()
            .Where(snapshot =>
                snapshot.WorkDate == workDate
                && db.TaskDefinitions.Any(task =>
                    task.Id == snapshot.TaskDefinitionId
                    && task.StoreLocationId
                        == _currentLocation.LocationId))
            .OrderBy(snapshot => snapshot.DayBlock)
            .ThenBy(snapshot => snapshot.DisplayOrder)
            .ThenBy(snapshot => snapshot.ScheduledTime)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Creates any missing snapshots for one date from the given definitions. Snapshots that
    /// already exist for that date are left as they are and are never updated.
    /// </summary>
    public async Task EnsureForDateAsync(
        DateOnly workDate,
        IReadOnlyCollection<TaskDefinition> taskDefinitions,
        DateTime capturedAtUtc,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns before a context is opened, so nothing is read or written.
        if (taskDefinitions.Count == 0)
        {
            return;
        }

        // This check runs in memory on the passed objects and throws before any database access if
        // any one of them claims another location.
        if (taskDefinitions.Any(task =>
            task.StoreLocationId != _currentLocation.LocationId))
        {
            throw new InvalidOperationException(
                "Исторические snapshot содержат задачу другой торговой точки.");
        }

        await using var db = _database.CreateContext();

        // Duplicate Ids are removed because the count check below compares this list's length with
        // the number of matching database rows.
        var taskIds = taskDefinitions
            .Select(task => task.Id)
            .Distinct()
            .ToList();

        // Counts the stored definitions that have these Ids and belong to the current location.
        // For example, with 3 Ids where one is stored under another location or is not stored at
        // all, the count is 2 and the method throws.
        var currentLocationTaskCount = await db.TaskDefinitions
            .Where(task =>
                task.StoreLocationId == _currentLocation.LocationId
                && taskIds.Contains(task.Id))
            .Select(task => task.Id)
            .CountAsync(cancellationToken);

        if (currentLocationTaskCount != taskIds.Count)
        {
            throw new InvalidOperationException(
                "Не все исторические задачи принадлежат текущей торговой точке.");
        }

        // These task Ids already have a snapshot for this date and are skipped when new snapshots
        // are built.
        var existingTaskIds = await db.TaskHistorySnapshots
            .Where(snapshot =>
                snapshot.WorkDate == workDate
                && taskIds.Contains(snapshot.TaskDefinitionId))
            .Select(snapshot => snapshot.TaskDefinitionId)
            .ToListAsync(cancellationToken);

        var existingSet = existingTaskIds.ToHashSet();

        // The map assumes at most one execution per task and date. ToDictionaryAsync throws on a
        // duplicate key, so a second execution for the same pair fails the whole call.
        var completions = await db.TaskExecutions
            .AsNoTracking()
            .Where(execution =>
                execution.WorkDate == workDate
                && taskIds.Contains(execution.TaskDefinitionId))
            .Select(execution => new
            {
                execution.TaskDefinitionId,
                execution.CompletedByEmployeeId
            })
            .ToDictionaryAsync(
                execution => execution.TaskDefinitionId,
                execution => execution.CompletedByEmployeeId,
                cancellationToken);

        // Gathers both assignees and completers so one query can fetch every display name needed.
        var employeeIds = taskDefinitions
            .Select(task => task.AssignedEmployeeId)
            .Concat(completions.Values)
            .Where(employeeId => employeeId.HasValue)
            .Select(employeeId => employeeId!.Value)
            .Distinct()
            .ToList();

        // Employees that are not found are simply absent from the map, and their name snapshot
        // becomes null.
        var employeeNames = await db.Employees
            .AsNoTracking()
            .Where(employee => employeeIds.Contains(employee.Id))
            .ToDictionaryAsync(
                employee => employee.Id,
                employee => employee.DisplayName,
                cancellationToken);

        // GroupBy turns repeated definitions with the same Id into one snapshot, built from the
        // first instance in input order.
        var snapshots = taskDefinitions
            .Where(task => !existingSet.Contains(task.Id))
            .GroupBy(task => task.Id)
            .Select(group =>
            {
                var task = group.First();
                // When the task has no execution for the date, TryGetValue leaves the completer as
                // null, so the snapshot records no completer.
                completions.TryGetValue(
                    task.Id,
                    out var completedByEmployeeId);

                return CreateHistorySnapshot(
                    task,
                    workDate,
                    capturedAtUtc,
                    GetEmployeeName(
                        employeeNames,
                        task.AssignedEmployeeId),
                    completedByEmployeeId,
                    GetEmployeeName(
                        employeeNames,
                        completedByEmployeeId));
            })
            .ToList();

        // SaveChanges runs only when at least one new snapshot was built.
        if (snapshots.Count > 0)
        {
            db.TaskHistorySnapshots.AddRange(snapshots);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns the latest work date no later than maximumDate found in snapshots, executions or
    /// temperature readings for the current location, or null if none of them has such a date. For
    /// example, if the latest snapshot is two days before maximumDate, there are no executions, and
    /// the latest reading is on maximumDate, the result is maximumDate.
    /// </summary>
    public async Task<DateOnly?> GetLatestDateAsync(
        DateOnly maximumDate,
        CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();

        var snapshotDate = await db.TaskHistorySnapshots
            .Where(snapshot =>
                snapshot.WorkDate <= maximumDate
                && db.TaskDefinitions.Any(task =>
                    task.Id == snapshot.TaskDefinitionId
                    && task.StoreLocationId
                        == _currentLocation.LocationId))
            .Select(snapshot => (DateOnly?)snapshot.WorkDate)
            .MaxAsync(cancellationToken);

        var executionDate = await db.TaskExecutions
            .Where(execution =>
                execution.WorkDate <= maximumDate
                && db.TaskDefinitions.Any(task =>
                    task.Id == execution.TaskDefinitionId
                    && task.StoreLocationId
                        == _currentLocation.LocationId))
            .Select(execution => (DateOnly?)execution.WorkDate)
            .MaxAsync(cancellationToken);

        var temperatureDate = await db.TemperatureHumidityReadings
            .Where(reading =>
                reading.WorkDate <= maximumDate
                && db.TaskDefinitions.Any(task =>
                    task.Id == reading.TaskDefinitionId
                    && task.StoreLocationId
                        == _currentLocation.LocationId))
            .Select(reading => (DateOnly?)reading.WorkDate)
            .MaxAsync(cancellationToken);

        return new[]
            {
                snapshotDate,
                executionDate,
                temperatureDate
            }
            .Where(date => date.HasValue)
            .Max();
    }

    /// <summary>
    /// Creates snapshots for every date that has an execution or a temperature reading in the
    /// current location. For each such date it covers tasks with facts on that day, plus tasks that
    /// the schedule rules below mark as due. All additions are saved in a single SaveChanges at the
    /// end.
    /// </summary>
    internal async Task BackfillExistingFactsAsync(
        CancellationToken cancellationToken)
    {
        await using var db = _database.CreateContext();

        var executions = await db.TaskExecutions
            .AsNoTracking()
            .Where(execution => db.TaskDefinitions.Any(task =>
                task.Id == execution.TaskDefinitionId
                && task.StoreLocationId
                    == _currentLocation.LocationId))
            .Select(execution => new
            {
                execution.WorkDate,
                execution.TaskDefinitionId,
                execution.CompletedByEmployeeId
            })
            .ToListAsync(cancellationToken);

        var temperatureReadings = await db.TemperatureHumidityReadings
            .AsNoTracking()
            .Where(reading => db.TaskDefinitions.Any(task =>
                task.Id == reading.TaskDefinitionId
                && task.StoreLocationId
                    == _currentLocation.LocationId))
            .Select(reading => new
            {
                reading.WorkDate,
                reading.TaskDefinitionId
            })
            .ToListAsync(cancellationToken);

        var workDates = executions
            .Select(execution => execution.WorkDate)
            .Concat(temperatureReadings.Select(reading =>
                reading.WorkDate))
            .Distinct()
            .ToList();

        // With no facts at all, the method returns before loading tasks or employees.
        if (workDates.Count == 0)
        {
            return;
        }

        // Deleted and inactive tasks are loaded too, because a task with facts on a date gets a
        // snapshot whatever its current state.
        var tasks = await db.TaskDefinitions
            .AsNoTracking()
            .Where(task =>
                task.StoreLocationId == _currentLocation.LocationId)
            .ToListAsync(cancellationToken);

        var employeeIds = tasks
            .Select(task => task.AssignedEmployeeId)
            .Concat(executions.Select(execution =>
                execution.CompletedByEmployeeId))
            .Where(employeeId => employeeId.HasValue)
            .Select(employeeId => employeeId!.Value)
            .Distinct()
            .ToList();

        var employeeNames = await db.Employees
            .AsNoTracking()
            .Where(employee => employeeIds.Contains(employee.Id))
            .ToDictionaryAsync(
                employee => employee.Id,
                employee => employee.DisplayName,
                cancellationToken);

        var existingKeys = await db.TaskHistorySnapshots
            .AsNoTracking()
            .Where(snapshot => db.TaskDefinitions.Any(task =>
                task.Id == snapshot.TaskDefinitionId
                && task.StoreLocationId
                    == _currentLocation.LocationId))
            .Select(snapshot => new
            {
                snapshot.WorkDate,
                snapshot.TaskDefinitionId
            })
            .ToListAsync(cancellationToken);

        // Value tuples compare by date and task Id, so the set answers whether a given pair
        // already has a snapshot.
        var existingSet = existingKeys
            .Select(snapshot => (
                snapshot.WorkDate,
                snapshot.TaskDefinitionId))
            .ToHashSet();

        // A single capture time is shared by every snapshot created in this run.
        var capturedAtUtc = _database.TimeProvider
            .GetUtcNow()
            .UtcDateTime;

        foreach (var workDate in workDates)
        {
            var factTaskIds = executions
                .Where(execution => execution.WorkDate == workDate)
                .Select(execution => execution.TaskDefinitionId)
                .Concat(temperatureReadings
                    .Where(reading => reading.WorkDate == workDate)
                    .Select(reading => reading.TaskDefinitionId))
                .ToHashSet();

            // A task qualifies if it has a fact on the date, or if it is currently not deleted and
            // active, its creation date in local time is on or before the date, and its schedule
            // matches. The current IsActive and IsDeleted values are applied to past dates as
            // well. For example, with a local zone of UTC+3, a task created at 22:30 UTC has a
            // local time of 01:30 on the next day, so it does not qualify for the UTC calendar
            // day.
            var scheduledTasks = tasks
                .Where(task =>
                    factTaskIds.Contains(task.Id)
                    || (!task.IsDeleted
                        && task.IsActive
                        && DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(
                                task.CreatedAtUtc,
                                _database.TimeProvider.LocalTimeZone))
                            <= workDate
                        && IsScheduledForDate(task, workDate)));

            foreach (var task in scheduledTasks)
            {
                if (existingSet.Contains((workDate, task.Id)))
                {
                    continue;
                }

                // FirstOrDefault on a nullable Guid gives null when the task has no execution that
                // day, for example when it only has a temperature reading or was only scheduled.
                var completedByEmployeeId = executions
                    .Where(execution =>
                        execution.WorkDate == workDate
                        && execution.TaskDefinitionId == task.Id)
                    .Select(execution => execution.CompletedByEmployeeId)
                    .FirstOrDefault();

                db.TaskHistorySnapshots.Add(CreateHistorySnapshot(
                    task,
                    workDate,
                    capturedAtUtc,
                    GetEmployeeName(
                        employeeNames,
                        task.AssignedEmployeeId),
                    completedByEmployeeId,
                    GetEmployeeName(
                        employeeNames,
                        completedByEmployeeId)));

                existingSet.Add((workDate, task.Id));
            }
        }

        // EF Core saves all added snapshots in one transaction by default, so a failure here
        // stores none of this run's snapshots.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds a snapshot to the caller's context, which the caller must then save. The existence
    /// check queries stored rows only, so a snapshot added to this context but not yet saved is not
    /// seen by a second call for the same task and date. No location check is made here.
    /// </summary>
    internal static async Task EnsureTaskSnapshotAsync(
        ChecklistDbContext db,
        TaskDefinition task,
        DateOnly workDate,
        DateTime capturedAtUtc,
        Guid? completedByEmployeeId,
        CancellationToken cancellationToken)
    {
        var exists = await db.TaskHistorySnapshots
            .AnyAsync(snapshot =>
                snapshot.TaskDefinitionId == task.Id
                && snapshot.WorkDate == workDate,
                cancellationToken);

        if (exists)
        {
            return;
        }

        // Collects at most two distinct ids. They are the same value when the assignee is also the
        // completer.
        var employeeIds = new[]
            {
                task.AssignedEmployeeId,
                completedByEmployeeId
            }
            .Where(employeeId => employeeId.HasValue)
            .Select(employeeId => employeeId!.Value)
            .Distinct()
            .ToArray();

        var employeeNames = await db.Employees
            .AsNoTracking()
            .Where(employee => employeeIds.Contains(employee.Id))
            .ToDictionaryAsync(
                employee => employee.Id,
                employee => employee.DisplayName,
                cancellationToken);

        db.TaskHistorySnapshots.Add(CreateHistorySnapshot(
            task,
            workDate,
            capturedAtUtc,
            GetEmployeeName(employeeNames, task.AssignedEmployeeId),
            completedByEmployeeId,
            GetEmployeeName(employeeNames, completedByEmployeeId)));
    }

    /// <summary>
    /// Builds a snapshot that copies the task's content, validation and schedule fields. It gets a
    /// new Id every time, and its created and updated times are the capture time rather than the
    /// task's own timestamps.
    /// </summary>
    private static TaskHistorySnapshot CreateHistorySnapshot(
        TaskDefinition task,
        DateOnly workDate,
        DateTime capturedAtUtc,
        string? assignedEmployeeName,
        Guid? completedByEmployeeId,
        string? completedByEmployeeName)
    {
        return new TaskHistorySnapshot
        {
            Id = Guid.NewGuid(),
            TaskDefinitionId = task.Id,
            AssignedEmployeeId = task.AssignedEmployeeId,
            AssignedEmployeeNameSnapshot = assignedEmployeeName,
            CompletedByEmployeeId = completedByEmployeeId,
            CompletedByEmployeeNameSnapshot =
                completedByEmployeeName,
            WorkDate = workDate,
            Name = task.Name,
            Description = task.Description,
            DisplayOrder = task.DisplayOrder,
            DayBlock = task.DayBlock,
            ExecutionType = task.ExecutionType,
            MetricUnit = task.MetricUnit,
            NumberAllowsFraction =
                task.NumberAllowsFraction,
            NumberMinimum = task.NumberMinimum,
            NumberMaximum = task.NumberMaximum,
            AnswerRequired = task.AnswerRequired,
            TextMaxLength = task.TextMaxLength,
            ScheduleType = task.ScheduleType,
            ScheduledTime = task.ScheduledTime,
            ScheduledDayOfWeek = task.ScheduledDayOfWeek,
            ScheduledDayOfMonth =
                task.ScheduledDayOfMonth,
            MonthlyWindowDays = task.MonthlyWindowDays,
            OneTimeDate = task.OneTimeDate,
            CreatedAtUtc = capturedAtUtc,
            UpdatedAtUtc = capturedAtUtc
        };
    }

    /// <summary>
    /// Returns null when the id is null or when no employee with that id was loaded.
    /// </summary>
    private static string? GetEmployeeName(
        IReadOnlyDictionary<Guid, string> employeeNames,
        Guid? employeeId)
    {
        return employeeId.HasValue
            && employeeNames.TryGetValue(
                employeeId.Value,
                out var displayName)
            ? displayName
            : null;
    }

    /// <summary>
    /// Decides whether a task's schedule falls on workDate. Daily always matches, weekly compares
    /// the weekday, one-time compares the exact date, and monthly uses only the success flag
    /// returned by MonthlyTaskWindow.TryGetCycle. Any other schedule type never matches.
    /// </summary>
    private static bool IsScheduledForDate(
        TaskDefinition task,
        DateOnly workDate)
    {
        return task.ScheduleType switch
        {
            TaskScheduleType.Daily =>
                true,
            TaskScheduleType.Weekly =>
                task.ScheduledDayOfWeek == workDate.DayOfWeek,
            TaskScheduleType.Monthly =>
                MonthlyTaskWindow.TryGetCycle(
                    workDate,
                    task.ScheduledDayOfMonth,
                    task.MonthlyWindowDays,
                    out _,
                    out _),
            TaskScheduleType.OneTime =>
                task.OneTimeDate == workDate,
            _ =>
                false
        };
    }
}
