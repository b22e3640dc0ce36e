/*
 * A push response holds a list of item results, each tied to an OperationId with a status,
 * optional revisions and an optional error code.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public sealed record StoreSyncPushResponse(IReadOnlyList<StoreSyncPushItemResultDto> Items);

public sealed record StoreSyncPushItemResultDto(
    Guid OperationId,
    StoreSyncItemResultStatus Status,
    long? EntityRevision = null,
    long? RelatedEntityRevision = null,
    string? ErrorCode = null);
