/*
 * Holds a store's connectivity status and sync counters, and derives one mutation delivery state
 * from them.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreConnectivitySnapshot(
    StoreConnectivityStatus Status,
    int PendingCount = 0,
    bool BindingInvalid = false,
    DateTimeOffset? LastSuccessfulSyncAtUtc = null,
    bool ConnectionRestored = false,
    bool OfflineFallbackAllowed = false,
    int RejectedCount = 0,
    bool AccessRefreshRequired = false,
    DateTimeOffset? LastSuccessfulBootstrapAtUtc = null,
    bool ServerUpgradeRequired = false)
{
    /// <summary>
    /// Checks run by priority: rejections beat access problems, which beat pending work. For
    /// example, PendingCount 3 while Online gives LOCAL_PENDING. Null means nothing is pending and
    /// the status is neither Online nor Restricted.
    /// </summary>
    public MutationDeliveryState? DeliveryState =>
        RejectedCount > 0 ? MutationDeliveryState.REJECTED :
        BindingInvalid || AccessRefreshRequired || Status == StoreConnectivityStatus.Restricted ? MutationDeliveryState.ACCESS_REFRESH_REQUIRED :
        PendingCount > 0 ? MutationDeliveryState.LOCAL_PENDING :
        Status == StoreConnectivityStatus.Online ? MutationDeliveryState.SYNCED :
        null;
}
