using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IStoreDeviceOfflineAccessPolicy
{
    Task<bool> CanUseAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Whether this PC may open a store's cached data without the server: only with its own intact
/// binding to that store, a local copy of the store, and an offline grant that is still valid.
/// </summary>
public sealed class StoreDeviceOfflineAccessPolicy(
    ISecureStoreDeviceBindingStore bindingStore,
    ILocalStoreDeviceIdentityProvider localIdentities,
    TimeProvider timeProvider) : IStoreDeviceOfflineAccessPolicy
{
    public async Task<bool> CanUseAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
    {
        var stored = await bindingStore.ReadAsync(cancellationToken);
        if (stored is not { Status: SecureStoreDeviceBindingReadStatus.Success, Binding: { IsRevoked: false } binding }
            || binding.StoreLocationId != storeLocationId)
        {
            return false;
        }

        var local = await localIdentities.GetAsync(binding.StoreDeviceId, storeLocationId, cancellationToken);
        return local is { IsActive: true }
            && OfflineEntitlementGrantVerifier.TryValidate(binding.OfflineGrant, local.OrganizationId, binding.StoreDeviceId, timeProvider.GetUtcNow(), out _);
    }
}
