/*
 * Declares the ports through which the application layer reaches the server. Each interface groups
 * the calls for one area: connectivity, sign-in, owner account security, first-owner setup, the
 * owner PIN, store devices, locations, bootstrap and sync, billing, support, onboarding,
 * telemetry, brand profiles and network diagnostics. Callers depend on these interfaces, never on
 * a concrete transport. NullNetworkDiagnosticLog is the only class here; it lets code that needs
 * an INetworkDiagnosticLog run with no log at all.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Billing;
using ZALDEREL.Checklist.Contracts.Branding;
using ZALDEREL.Checklist.Contracts.Platform;
using ZALDEREL.Checklist.Contracts.Support;
using ZALDEREL.Checklist.Contracts.Sync;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface IAccessTokenProvider
{
    /// <summary>
    /// Null when no usable session can issue a token.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

public interface IBackendAvailabilityService
{
    /// <summary>
    /// The result carries a BackendAvailabilityStatus, and only Available lets a sign-in or
    /// store-device call go on.
    /// </summary>
    Task<BackendAvailabilityResult> CheckAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Unlike IClientAuthenticationService, each call here is handed its credential explicitly: login
/// and password, the refresh token, or the access token.
/// </summary>
public interface IClientAuthenticationGateway
{
    Task<ClientOwnerRegistrationGatewayResult> RegisterOwnerAsync(ClientOwnerRegistrationInput input, CancellationToken cancellationToken = default);
    Task<ClientAuthenticationGatewayResult<ClientTokenSet>> LoginAsync(string login, string password, CancellationToken cancellationToken = default);
    Task<ClientAuthenticationGatewayResult<ClientTokenSet>> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
    Task<ClientAuthenticationGatewayResult<ClientSessionIdentity>> GetCurrentSessionAsync(string accessToken, CancellationToken cancellationToken = default);
    Task LogoutAsync(string accessToken, CancellationToken cancellationToken = default);
}

/// <summary>
/// Matches IClientOwnerAccountSecurityService call for call. The email verification calls take no
/// token argument.
/// </summary>
public interface IClientOwnerAccountSecurityGateway
{
    Task<ClientEmailVerificationRequestResult> RequestEmailVerificationAsync(CancellationToken cancellationToken = default);
    Task<ClientEmailVerificationResult> ConfirmEmailVerificationAsync(string code, CancellationToken cancellationToken = default);
    Task<ClientPasswordRecoveryRequestResult> RequestPasswordRecoveryAsync(string email, CancellationToken cancellationToken = default);
    Task<ClientPasswordResetResult> ResetPasswordAsync(string email, string code, string newPassword, string passwordConfirmation, CancellationToken cancellationToken = default);
}

public interface IInitialOwnerSetupService
{
    Task<InitialOwnerSetupAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// One call carries everything a first owner needs: the setup code, the organization name, the
    /// first location's name, and the login and password.
    /// </summary>
    Task<InitialOwnerSetupCreationResult> CreateAsync(string setupCode, string organizationName, string storeLocationName, string login, string password, CancellationToken cancellationToken = default);
}

/// <summary>
/// Every call returns the same OrganizationOwnerPinGatewayResult type. GetVerifierAsync is the only
/// one keyed by a device id.
/// </summary>
public interface IOrganizationOwnerPinGateway
{
    Task<OrganizationOwnerPinGatewayResult> GetMetadataAsync(CancellationToken cancellationToken = default);
    Task<OrganizationOwnerPinGatewayResult> SetAsync(string pin, CancellationToken cancellationToken = default);
    Task<OrganizationOwnerPinGatewayResult> GetVerifierAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task<OrganizationOwnerPinGatewayResult> VerifyAsync(string pin, CancellationToken cancellationToken = default);
}

/// <summary>
/// These calls carry a device's own activation code, id and secret, or access token rather than a
/// user session's. CreateSessionAsync needs the id and secret together.
/// </summary>
public interface IStoreDeviceGateway
{
    Task<StoreDeviceGatewayResult<StoreDeviceActivationCredentials>> ActivateAsync(string activationCode, CancellationToken cancellationToken = default);
    Task<StoreDeviceGatewayResult<StoreDeviceAccessToken>> CreateSessionAsync(Guid storeDeviceId, string deviceSecret, CancellationToken cancellationToken = default);
    Task<StoreDeviceGatewayResult<StoreDeviceIdentity>> GetCurrentAsync(string accessToken, CancellationToken cancellationToken = default);
}

/// <summary>
/// Owner-side counterpart to IStoreDeviceGateway. Activation codes and listings are per location,
/// while a revoke names only the device.
/// </summary>
public interface IStoreDeviceProvisioningGateway
{
    Task<StoreDeviceActivationCodeCreationResult> CreateActivationCodeAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    Task<StoreDeviceListResult> ListAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    Task<StoreDeviceRevokeResult> RevokeAsync(Guid storeDeviceId, CancellationToken cancellationToken = default);
}

/// <summary>
/// CreateAsync takes only a name. Archive and restore both report a StoreLocationArchiveStatus for
/// the one location id they are given.
/// </summary>
public interface IStoreLocationManagementGateway
{
    Task<StoreLocationCreationResult> CreateAsync(string name, CancellationToken cancellationToken = default);
    Task<ArchivedStoreLocationListResult> ListArchivedAsync(CancellationToken cancellationToken = default);
    Task<StoreLocationArchiveStatus> ArchiveAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    Task<StoreLocationArchiveStatus> RestoreAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
}

public interface IStoreBootstrapGateway
{
    Task<StoreBootstrapGatewayResult> FetchAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
}

public interface IStoreSyncGateway
{
    /// <summary>
    /// Sends a batch of items for one location in a single call rather than one request per item.
    /// </summary>
    Task<StoreSyncGatewayResult> PushAsync(Guid storeLocationId, IReadOnlyList<StoreSyncPushItemDto> items, CancellationToken cancellationToken = default);
}

/// <summary>
/// CheckoutAsync is overloaded. With a request it returns a BillingCheckoutResponse. With an id it
/// returns the checkout's details, or null.
/// </summary>
public interface ICustomerBillingGateway
{
    Task<IReadOnlyList<BillingPlanOffer>> PlansAsync(CancellationToken ct = default);
    Task<BillingPriceQuote> QuoteAsync(BillingQuoteRequest request, CancellationToken ct = default);
    Task<BillingCheckoutResponse> CheckoutAsync(BillingCheckoutRequest request, CancellationToken ct = default);
    /// <summary>
    /// Null when the server knows no such checkout.
    /// </summary>
    Task<BillingCheckoutDetails?> CheckoutAsync(Guid id, CancellationToken ct = default);
    Task<BillingCustomerSummary> SummaryAsync(CancellationToken ct = default);
    /// <summary>
    /// The development backend's completion of a checkout paid on its loopback page.
    /// </summary>
    Task<BillingCheckoutDetails> CompleteDevelopmentAsync(Guid id, bool succeeded, CancellationToken ct = default);
}

public interface IClientSupportGateway
{
    Task<ClientSupportAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default);
    Task<ClientSupportSession> CreateSessionAsync(CreateSupportSessionRequest request, CancellationToken cancellationToken = default);
}

public interface ICommercialOnboardingGateway
{
    Task<CommercialOnboardingGatewayResult> GetStateAsync(CancellationToken cancellationToken = default);
    Task<CommercialOnboardingGatewayResult> CreateOrganizationAsync(string name, CancellationToken cancellationToken = default);
    Task<CommercialOnboardingGatewayResult> CreateStoreLocationAsync(string name, CancellationToken cancellationToken = default);
}

public interface IInstallationTelemetryTransport
{
    /// <summary>
    /// Unlike most ports here, the access token and the cancellation token are both required
    /// arguments, and the outcome is a plain bool.
    /// </summary>
    Task<bool> SendAsync(InstallationHeartbeatRequest request, string accessToken, CancellationToken ct);
}

public interface IBrandProfileSink
{
    Task ApplyAsync(Guid organizationId, BrandProfileContract profile, CancellationToken cancellationToken = default);
}

public interface INetworkDiagnosticLog
{
    void Write(NetworkDiagnosticEvent diagnosticEvent);
}

/// <summary>
/// Shared do-nothing log. The private constructor leaves Instance as the only object, and Write
/// discards every event it gets.
/// </summary>
public sealed class NullNetworkDiagnosticLog : INetworkDiagnosticLog
{
    public static NullNetworkDiagnosticLog Instance { get; } = new();

    private NullNetworkDiagnosticLog()
    {
    }

    public void Write(NetworkDiagnosticEvent diagnosticEvent)
    {
    }
}
