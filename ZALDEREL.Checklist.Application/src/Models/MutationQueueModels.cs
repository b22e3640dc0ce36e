/*
 * Status sets for queued store changes. Pending starts at 1, so a zero StoreSyncOutboxStatus
 * matches no named member, unlike the other two enums.
 */
using System.Text.Json;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

public enum StoreSyncOutboxStatus
{
    Pending = 1,
    Conflict = 2,
    PermanentFailure = 3
}

public enum MutationDeliveryState
{
    LOCAL_PENDING = 0,
    SYNCED = 1,
    REJECTED = 2,
    ACCESS_REFRESH_REQUIRED = 3
}

public enum StoreSyncGatewayStatus
{
    Success,
    Unauthorized,
    Forbidden,
    ServerUnavailable,
    MalformedResponse,
    ServerUpgradeRequired
}
