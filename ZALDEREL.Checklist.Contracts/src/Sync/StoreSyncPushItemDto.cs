/*
 * One store sync mutation for a push, with its payload kept as a string.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public sealed record StoreSyncPushItemDto(
    Guid OperationId,
    StoreSyncMutationType MutationType,
    Guid EntityId,
    long? BaseServerRevision,
    string Payload);
