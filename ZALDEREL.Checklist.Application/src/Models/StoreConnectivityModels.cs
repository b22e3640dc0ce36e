/*
 * Status sets for a store's overall connectivity, a store device's authentication and binding
 * state, and the result of a store device gateway call.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

public enum StoreConnectivityStatus
{
    Starting,
    Online,
    Offline,
    Syncing,
    PendingChanges,
    SyncProblem,
    Restricted
}

public enum StoreDeviceStatus
{
    Authenticated,
    AuthenticatedOffline,
    RestrictedOffline,
    NoBinding,
    FirstConnectionRequiresInternet,
    LocalWorkspaceUnavailable,
    InvalidBinding,
    InvalidActivationCode,
    ServerUnavailable,
    CertificateFailure,
    MalformedResponse,
    SecureStorageFailure
}

/// <summary>
/// Six call outcomes, narrower than StoreDeviceStatus, which also covers offline, binding and local
/// storage states.
/// </summary>
public enum StoreDeviceGatewayStatus
{
    Success,
    InvalidCode,
    InvalidDevice,
    ServerUnavailable,
    CertificateFailure,
    MalformedResponse
}
