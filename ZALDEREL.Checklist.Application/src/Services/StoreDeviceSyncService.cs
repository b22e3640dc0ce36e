/*
 * Sends a store device's outbox to the server and tallies the answers. The session must be a store
 * device with a selected store location. Each round asks the outbox for up to BatchSize pending
 * operations that are not in the offered set. It pushes them through the gateway, records the
 * per-item results and any deferrals in the outbox, then adds the batch's ids to the offered set.
 * Totals accumulate across rounds until the outbox returns an empty batch or the gateway fails.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Sync;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Pushes a store device's queued changes in batches until the queue has nothing new to offer. An
/// operation is offered at most once per run, so a change the server keeps answering the same way
/// cannot loop.
/// </summary>
public sealed class StoreDeviceSyncService(
    IOnlineSessionContext sessionContext,
    IStoreSyncOutboxRepository outbox,
    IStoreSyncGateway gateway,
    TimeProvider timeProvider) : IStoreDeviceSyncService
{
    public const int BatchSize = 50;

    public async Task<StoreSyncRunResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // An owner session, or a device session with no chosen store, gets all-zero counts with
        // deferred false, and the outbox and gateway are never called.
        if (sessionContext.Session is not { PrincipalType: RuntimePrincipalType.StoreDevice, StoreDeviceId: { } device, SelectedStoreLocationId: { } location })
            return new StoreSyncRunResult(0, 0, 0, 0, false);

        var offered = new HashSet<Guid>();
        int submitted = 0, applied = 0, conflicts = 0, rejected = 0;
        var deferred = false;
        while (true)
        {
            // Passing the offered ids makes each round shrink the candidates. The empty batch that
            // follows is the only successful exit.
            var pending = await outbox.GetPendingExcludingAsync(device, location, BatchSize, offered, cancellationToken);
            if (pending.Count == 0)
                return new StoreSyncRunResult(submitted, applied, conflicts, rejected, deferred);

            var push = await gateway.PushAsync(location,
                pending.Select(item => new StoreSyncPushItemDto(item.OperationId, item.MutationType, item.EntityId, item.BaseServerRevision, item.Payload)).ToList(),
                cancellationToken);
            // On a failed push, the counts from earlier rounds are returned with the gateway
            // status. Their results are already written to the outbox, and this batch stays
            // pending.
            if (push.Status != StoreSyncGatewayStatus.Success || push.Items is null)
                return new StoreSyncRunResult(submitted, applied, conflicts, rejected, deferred, push.Status);

            // One timestamp covers both the results and the deferral marks of a batch.
            var now = timeProvider.GetUtcNow().UtcDateTime;
            await outbox.ApplyResultsAsync(device, location, push.Items, now, cancellationToken);
            // Once any batch has deferrals, the run reports deferred as true.
            if (push.DeferredOperationIds is { Count: > 0 } later)
            {
                await outbox.MarkAttemptDeferredAsync(device, location, later.ToList(), now, "deferred", cancellationToken);
                deferred = true;
            }

            offered.UnionWith(pending.Select(item => item.OperationId));
            submitted += pending.Count;
            // AlreadyApplied counts as applied. For example, a batch of 50 answered with 47
            // Applied, 1 AlreadyApplied and 2 Conflict adds 50 to submitted, 48 to applied and 2
            // to conflicts.
            applied += push.Items.Count(item => item.Status is StoreSyncItemResultStatus.Applied or StoreSyncItemResultStatus.AlreadyApplied);
            conflicts += push.Items.Count(item => item.Status == StoreSyncItemResultStatus.Conflict);
            rejected += push.Items.Count(item => item.Status == StoreSyncItemResultStatus.Rejected);
        }
    }
}
