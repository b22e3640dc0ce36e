/*
 * Status enums for connectivity, sign-in, owner registration, email verification, password
 * recovery and reset, first-owner setup, onboarding and support. Members take implicit values from
 * zero in declaration order, so reordering them changes their numeric values. The service-level
 * enums have members their gateway counterparts lack. For example, ClientOwnerRegistrationStatus
 * adds InvalidLogin, PasswordMismatch and SecureStorageFailure.
 */
namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Only Available lets a sign-in or a store-device call go on.
/// </summary>
public enum BackendAvailabilityStatus
{
    Available,
    IncompatibleProtocol,
    CertificateFailure,
    MalformedResponse,
    TransportFailure
}

public enum ClientAuthenticationStatus
{
    Authenticated,
    NoStoredSession,
    InvalidSession,
    InvalidCredentials,
    SecureStorageFailure,
    PendingEmailVerification,
    PlatformAdministratorWithoutStore,
    NoAvailableStoreLocations,
    LocationSelectionRequired,
    IncompatibleProtocol,
    ServerUnavailable,
    MalformedResponse
}

/// <summary>
/// Five members only. ClientAuthenticationStatus has MalformedResponse where this one has
/// InvalidResponse, and has IncompatibleProtocol with no counterpart here.
/// </summary>
public enum ClientAuthenticationGatewayStatus
{
    Success,
    InvalidCredentials,
    InvalidSession,
    ServerUnavailable,
    InvalidResponse
}

/// <summary>
/// This enum has both ServiceUnavailable and BackendUnavailable, while
/// ClientOwnerRegistrationStatus has only ServerUnavailable.
/// </summary>
public enum ClientOwnerRegistrationGatewayStatus
{
    Success,
    InvalidRequest,
    LegalDocumentsChanged,
    DuplicateLogin,
    DuplicateEmail,
    DuplicateAccount,
    RegistrationDisabled,
    ServiceUnavailable,
    BackendUnavailable,
    MalformedResponse
}

/// <summary>
/// SuccessSessionUnavailable is a second success-named member besides Success.
/// </summary>
public enum ClientOwnerRegistrationStatus
{
    Success,
    SuccessSessionUnavailable,
    InvalidOrganizationName,
    InvalidLogin,
    InvalidEmail,
    PasswordMismatch,
    InvalidPassword,
    LegalAcceptanceRequired,
    LegalDocumentsChanged,
    DuplicateLogin,
    DuplicateEmail,
    DuplicateAccount,
    RegistrationDisabled,
    SecureStorageFailure,
    ServerUnavailable,
    MalformedResponse
}

public enum ClientEmailVerificationRequestStatus
{
    Sent,
    AlreadyVerified,
    AuthenticationFailed,
    CommunicationFailed
}

public enum ClientEmailVerificationStatus
{
    Verified,
    AlreadyVerified,
    InvalidCode,
    AuthenticationFailed,
    ServiceUnavailable,
    CommunicationFailed
}

public enum ClientPasswordRecoveryRequestStatus
{
    Accepted,
    InvalidEmail,
    CommunicationFailed
}

/// <summary>
/// Shares InvalidEmail with ClientPasswordRecoveryRequestStatus, and PasswordMismatch and
/// InvalidPassword with ClientOwnerRegistrationStatus.
/// </summary>
public enum ClientPasswordResetStatus
{
    PasswordUpdated,
    InvalidEmail,
    PasswordMismatch,
    InvalidPassword,
    InvalidOrExpiredCode,
    InvalidRequest,
    ServiceUnavailable,
    CommunicationFailed
}

public enum InitialOwnerSetupAvailabilityStatus
{
    Available,
    Unavailable,
    Failed
}

public enum InitialOwnerSetupCreationStatus
{
    Created,
    InvalidCode,
    Busy,
    Rejected,
    Unavailable
}

public enum CommercialOnboardingGatewayStatus
{
    Success,
    EmailNotVerified,
    InvalidName,
    StateMismatch,
    SessionExpired,
    ServerUnavailable,
    MalformedResponse
}

public enum ClientSupportStatus
{
    Available,
    Disabled,
    Unavailable
}
