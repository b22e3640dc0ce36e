/*
 * Declares the services above the gateways, for sign-in, owner account security, store-device
 * sign-in, bootstrap, device provisioning and location management. Where a gateway takes tokens or
 * ids, these often take none. IOwnerStoreDeviceProvisioningService works on the current store
 * instead of a storeLocationId. IClientAuthenticationService and IStoreDeviceAuthenticationService
 * hand out access tokens themselves instead of receiving them.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface IClientAuthenticationService
{
    /// <summary>
    /// The only synchronous member. It returns the session already held, or null.
    /// </summary>
    OnlineSession? GetCurrentSession();
    Task<ClientOwnerRegistrationResult> RegisterOwnerAsync(ClientOwnerRegistrationInput input, CancellationToken cancellationToken = default);
    Task<ClientAuthenticationResult> LoginAsync(string login, string password, CancellationToken cancellationToken = default);
    Task<ClientAuthenticationResult> RestoreSessionAsync(CancellationToken cancellationToken = default);
    Task<ClientAuthenticationResult> RefreshAsync(CancellationToken cancellationToken = default);
    Task<ClientAuthenticationResult> SelectLocationAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    Task<ClientAuthenticationResult> SelectStoreLocationAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same signature as IAccessTokenProvider.GetAccessTokenAsync.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}

public interface IClientOwnerAccountSecurityService
{
    Task<ClientEmailVerificationRequestResult> RequestEmailVerificationAsync(CancellationToken cancellationToken = default);
    Task<ClientEmailVerificationResult> ConfirmEmailVerificationAsync(string code, CancellationToken cancellationToken = default);
    Task<ClientPasswordRecoveryRequestResult> RequestPasswordRecoveryAsync(string email, CancellationToken cancellationToken = default);
    Task<ClientPasswordResetResult> ResetPasswordAsync(string email, string code, string newPassword, string passwordConfirmation, CancellationToken cancellationToken = default);
}

public interface IStoreDeviceAuthenticationService
{
    /// <summary>
    /// RestoreAsync and ActivateAsync both return a StoreDeviceResult. ClearBindingAsync takes no
    /// device id.
    /// </summary>
    Task<StoreDeviceResult> RestoreAsync(CancellationToken cancellationToken = default);
    Task<StoreDeviceResult> ActivateAsync(string activationCode, CancellationToken cancellationToken = default);
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    Task ClearBindingAsync(CancellationToken cancellationToken = default);
}

public interface IStoreBootstrapService
{
    Task<StoreBootstrapResult> BootstrapAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Progress reporting is optional here and may be null. The other overload takes no progress
    /// argument.
    /// </summary>
    Task<StoreBootstrapResult> BootstrapAsync(Guid storeLocationId, IProgress<StoreBootstrapProgress>? progress, CancellationToken cancellationToken = default);
}

public interface IOwnerStoreDeviceProvisioningService
{
    Task<StoreDeviceActivationCodeCreationResult> CreateForCurrentStoreAsync(CancellationToken cancellationToken = default);
    Task<StoreDeviceListResult> ListForCurrentStoreAsync(CancellationToken cancellationToken = default);
    Task<StoreDeviceRevokeResult> RevokeForCurrentStoreAsync(Guid storeDeviceId, CancellationToken cancellationToken = default);
}

public interface IOwnerStoreLocationManagementService
{
    /// <summary>
    /// Takes a nullable name, while IStoreLocationManagementGateway.CreateAsync takes a non-null
    /// one.
    /// </summary>
    Task<StoreLocationCreationResult> CreateAsync(string? name, CancellationToken cancellationToken = default);
    Task<ArchivedStoreLocationListResult> ListArchivedAsync(CancellationToken cancellationToken = default);
    Task<StoreLocationArchiveStatus> ArchiveAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
    Task<StoreLocationArchiveStatus> RestoreAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
}
