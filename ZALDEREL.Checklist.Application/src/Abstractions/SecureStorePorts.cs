/*
 * Declares the ports for values kept in secure storage: the refresh session, the store-device
 * binding and the owner PIN verifier. The session and binding stores share a read, save and delete
 * shape, and their reads return a result type rather than the bare value. The verifier store has
 * no delete. It can be probed with HasStoredVerifierAsync without reading the verifier.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface ISecureRefreshSessionStore
{
    Task<SecureSessionReadResult> ReadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredRefreshSession session, CancellationToken cancellationToken = default);
    Task DeleteAsync(CancellationToken cancellationToken = default);
}

public interface ISecureStoreDeviceBindingStore
{
    Task<SecureStoreDeviceBindingReadResult> ReadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoreDeviceBinding binding, CancellationToken cancellationToken = default);
    Task DeleteAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The cached verifier of the organization's owner PIN on a store device.
/// </summary>
public interface ISecureOrganizationOwnerPinVerifierStore
{
    Task<bool> HasStoredVerifierAsync(CancellationToken cancellationToken = default);
    Task<OrganizationOwnerPinVerifier?> ReadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(OrganizationOwnerPinVerifier verifier, CancellationToken cancellationToken = default);
}
