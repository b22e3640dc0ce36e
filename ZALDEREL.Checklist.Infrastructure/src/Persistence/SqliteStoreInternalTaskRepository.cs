/*
 * Adds a task definition for the current store inside one database transaction. It stamps the task
 * with the current location, orders it after the store's existing Scheduled tasks, and passes the
 * same context to the sync outbox helper. The task is then saved and committed together with any
 * outbox entries that helper adds.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteStoreInternalTaskRepository : IStoreInternalTaskRepository
{
    private readonly SqliteChecklistDatabase database;
    private readonly ICurrentLocationContext currentLocation;
    private readonly IOnlineSessionContext sessionContext;

    public SqliteStoreInternalTaskRepository(
        SqliteChecklistDatabase database,
        ICurrentLocationContext currentLocation,
        IOnlineSessionContext sessionContext)
    {
        this.database = database;
        this.currentLocation = currentLocation;
        this.sessionContext = sessionContext;
    }

    public async Task AddAsync(TaskDefinition task, CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // The transaction is opened before the maximum order is read, so the read, the insert and
        // the outbox enqueue all commit as one unit.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Any location the caller set is overwritten, and the order query below filters by this
        // same id.
        task.StoreLocationId = currentLocation.LocationId;
        var maxOrder = await db.TaskDefinitions
            .Where(item => item.StoreLocationId == currentLocation.LocationId && !item.IsDeleted && item.DayBlock == TaskDayBlock.Scheduled)
            .Select(item => (int?)item.DisplayOrder)
            .MaxAsync(cancellationToken);
        // Places the task after this store's last non-deleted task in the Scheduled block, in steps
        // of 10: a maximum of 30 gives 40, and no such tasks gives 10.
        task.DisplayOrder = (maxOrder ?? 0) + 10;
        db.TaskDefinitions.Add(task);
        // Runs after Add and before SaveChangesAsync, so anything it adds to this context is
        // written by that single save.
        await SqliteStoreSyncOutboxSupport.EnqueueInternalTaskAsync(db, sessionContext, task, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        // If this commit is not reached, disposing the transaction rolls the changes back.
        await transaction.CommitAsync(cancellationToken);
    }
}
