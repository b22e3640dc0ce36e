namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Success is zero, so an unset gateway status reads as Success.
/// </summary>
public enum StoreBootstrapGatewayStatus
{
    Success,
    Unauthorized,
    Forbidden,
    TransientFailure,
    Timeout,
    RateLimited,
    CertificateFailure,
    Rejected,
    MalformedResponse
}

/// <summary>
/// Success is zero here as well.
/// </summary>
public enum StoreBootstrapStatus
{
    Success,
    SuccessWithProtectedLocalChanges,
    Unauthorized,
    Forbidden,
    Suspended,
    ServerUnavailable,
    BudgetExceeded,
    CertificateFailure,
    Rejected,
    MalformedResponse,
    LocalDataProtectionRequired,
    LocalApplyFailed
}

/// <summary>
/// A store's unsent local work is never overwritten: such a bootstrap is refused, or applied
/// around the protected rows.
/// </summary>
public enum LocalStoreBootstrapStatus
{
    Applied,
    AppliedWithProtectedLocalChanges,
    RejectedPendingLocalChanges
}
