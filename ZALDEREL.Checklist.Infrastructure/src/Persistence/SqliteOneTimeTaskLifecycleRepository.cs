/*
 * Archives one-time tasks at the current location once any of their executions has been completed.
 * Inside one transaction it loads the matching tasks and takes each task's earliest completion to
 * record a history snapshot. It then marks the task inactive and deleted, sets its archive and
 * update times, and queues it in the sync outbox. Changes are saved once, and the number of
 * archived tasks is returned.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteOneTimeTaskLifecycleRepository : IOneTimeTaskLifecycleRepository
{
    private readonly SqliteChecklistDatabase database;
    private readonly ICurrentLocationContext currentLocation;
    private readonly IOnlineSessionContext? onlineSession;

    public SqliteOneTimeTaskLifecycleRepository(
        SqliteChecklistDatabase database,
        ICurrentLocationContext currentLocation,
        IOnlineSessionContext? onlineSession = null)
    {
        this.database = database;
        this.currentLocation = currentLocation;
        this.onlineSession = onlineSession;
    }

    public async Task<int> CloseResolvedAsync(
        DateOnly storeDate,
        DateTimeOffset observedAt,
        CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // The transaction covers the snapshots, the flag changes and the outbox entries, so they
        // commit together.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var locationId = currentLocation.LocationId;
        // The Any subquery keeps only tasks with at least one completed execution. Tasks archived
        // earlier fail the IsActive and IsDeleted checks, so a repeated call finds none of them
        // again.
        var tasks = await db.TaskDefinitions
            .Where(task =>
                task.StoreLocationId == locationId &&
                task.ScheduleType == TaskScheduleType.OneTime &&
                task.IsActive &&
                !task.IsDeleted &&
                task.OneTimeDate != null &&
                db.TaskExecutions.Any(execution =>
                    execution.TaskDefinitionId == task.Id &&
                    execution.Completed))
            .ToListAsync(cancellationToken);

        foreach (var task in tasks)
        {
            // Picks the earliest completion by CompletedAtUtc. FirstAsync finds a row because the
            // query above required one.
            var execution = await db.TaskExecutions
                .Where(item => item.TaskDefinitionId == task.Id && item.Completed)
                .OrderBy(item => item.CompletedAtUtc)
                .FirstAsync(cancellationToken);
            await SqliteTaskHistorySnapshotRepository.EnsureTaskSnapshotAsync(
                db,
                task,
                execution.WorkDate,
                observedAt.UtcDateTime,
                execution.CompletedByEmployeeId,
                cancellationToken);

            task.IsActive = false;
            task.IsDeleted = true;
            task.ArchivedAtUtc = observedAt.UtcDateTime;
            // Set one tick after the archive time: archived at 10:00:00.0000000 gives updated
            // 10:00:00.0000001.
            task.UpdatedAtUtc = observedAt.UtcDateTime.AddTicks(1);
            await SqliteStoreSyncOutboxSupport.EnqueueTaskDefinitionAsync(db, onlineSession, task, cancellationToken);
        }

        // With no matching tasks there is nothing to save, but the transaction still commits and 0
        // is returned.
        if (tasks.Count > 0)
        {
            await db.SaveChangesAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        return tasks.Count;
    }

}
