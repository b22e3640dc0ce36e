/*
 * Holds one queued device change as a plain data row: the operation, device, store and target
 * entity ids, the mutation kind with its payload text and an optional base server revision, and
 * the attempt count, last attempt time and last error code; a new row starts as Pending.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

/// <summary>
/// A store device's change waiting to be pushed to the server (table StoreSyncOutbox).
/// </summary>
public sealed class StoreSyncOutboxEntity
{
    public Guid OperationId { get; set; }
    public Guid StoreDeviceId { get; set; }
    public Guid StoreLocationId { get; set; }
    public Guid EntityId { get; set; }
    public StoreSyncMutationType MutationType { get; set; }
    public string Payload { get; set; } = string.Empty;
    public long? BaseServerRevision { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public StoreSyncOutboxStatus Status { get; set; } = StoreSyncOutboxStatus.Pending;
    public string? LastErrorCode { get; set; }
}
