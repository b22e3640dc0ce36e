/*
 * Lets an owner signed in with a user account create device activation codes, list devices and
 * revoke a device, all for the store location currently selected in the online session. Each
 * public method first resolves that location, either inline or through CurrentOwnerLocationId. It
 * then calls the gateway and runs IsStillSelected after every await. If the session's selection
 * moved during the call, the result is dropped and StoreLocationChanged is returned. The session
 * is read from the context again on every check, never cached, so these re-checks see changes made
 * mid-call.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class OwnerStoreDeviceProvisioningService : IOwnerStoreDeviceProvisioningService
{
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IStoreDeviceProvisioningGateway _gateway;

    public OwnerStoreDeviceProvisioningService(
        IOnlineSessionContext sessionContext,
        IStoreDeviceProvisioningGateway gateway)
    {
        _sessionContext = sessionContext;
        _gateway = gateway;
    }

    public async Task<StoreDeviceActivationCodeCreationResult> CreateForCurrentStoreAsync(
        CancellationToken cancellationToken = default)
    {
        var session = _sessionContext.Session;
        // A null session, a non-user principal or any role other than Owner all fail here; the
        // location is checked separately so the two failures get distinct statuses.
        if (session is not
            {
                PrincipalType: RuntimePrincipalType.UserAccount,
                EmployeeRole: EmployeeRole.Owner
            })
            return new(StoreDeviceActivationCodeCreationStatus.Unauthorized, null);

        // A selected id missing from the session's StoreLocations counts as no selection; with an
        // empty list All returns true, so that case fails too.
        if (!session.SelectedStoreLocationId.HasValue
            || session.StoreLocations.All(location => location.Id != session.SelectedStoreLocationId.Value))
        {
            return new(StoreDeviceActivationCodeCreationStatus.NoStoreLocationSelected, null);
        }

        var locationId = session.SelectedStoreLocationId.Value;
        var result = await _gateway.CreateActivationCodeAsync(locationId, cancellationToken);
        // Example: the owner switches from location A to B while the gateway call runs; the
        // re-read id is B, differs from A, and the gateway result is replaced with
        // StoreLocationChanged and a null code.
        return IsStillSelected(locationId)
            ? result
            : new StoreDeviceActivationCodeCreationResult(
                StoreDeviceActivationCodeCreationStatus.StoreLocationChanged,
                null);
    }

    public async Task<StoreDeviceListResult> ListForCurrentStoreAsync(
        CancellationToken cancellationToken = default)
    {
        var locationId = CurrentOwnerLocationId();
        if (!locationId.HasValue)
        {
            // CurrentOwnerLocationId folds the role check and the selection check into a single
            // null, so IsOwnerSession is asked again to tell NoStoreLocationSelected apart from
            // Unauthorized.
            return new StoreDeviceListResult(
                IsOwnerSession()
                    ? StoreDeviceManagementStatus.NoStoreLocationSelected
                    : StoreDeviceManagementStatus.Unauthorized,
                null);
        }

        var result = await _gateway.ListAsync(locationId.Value, cancellationToken);
        return IsStillSelected(locationId.Value)
            ? result
            : new StoreDeviceListResult(StoreDeviceManagementStatus.StoreLocationChanged, null);
    }

    public async Task<StoreDeviceRevokeResult> RevokeForCurrentStoreAsync(
        Guid storeDeviceId,
        CancellationToken cancellationToken = default)
    {
        var locationId = CurrentOwnerLocationId();
        if (!locationId.HasValue)
        {
            return new StoreDeviceRevokeResult(
                IsOwnerSession()
                    ? StoreDeviceManagementStatus.NoStoreLocationSelected
                    : StoreDeviceManagementStatus.Unauthorized);
        }

        // The device list of the selected location is fetched first so the revoke is limited to
        // devices that belong to that location.
        var devices = await _gateway.ListAsync(locationId.Value, cancellationToken);
        if (!IsStillSelected(locationId.Value))
            return new StoreDeviceRevokeResult(StoreDeviceManagementStatus.StoreLocationChanged);

        // A failed listing passes its own status straight through, and nothing is revoked.
        if (devices.Status != StoreDeviceManagementStatus.Success)
            return new StoreDeviceRevokeResult(devices.Status);

        // A null Devices list makes the expression null, which is not true, so it is treated like
        // an unknown device and yields Forbidden.
        if (devices.Devices?.Any(device => device.StoreDeviceId == storeDeviceId) != true)
            return new StoreDeviceRevokeResult(StoreDeviceManagementStatus.Forbidden);

        var result = await _gateway.RevokeAsync(storeDeviceId, cancellationToken);
        // A selection change during the revoke yields StoreLocationChanged even though the gateway
        // revoke call has already been made.
        return IsStillSelected(locationId.Value)
            ? result
            : new StoreDeviceRevokeResult(StoreDeviceManagementStatus.StoreLocationChanged);
    }

    /// <summary>
    /// Returns the selected location id only for an owner user account whose selection appears
    /// among the session's StoreLocations, otherwise null.
    /// </summary>
    private Guid? CurrentOwnerLocationId()
    {
        var session = _sessionContext.Session;
        if (session is not
            {
                PrincipalType: RuntimePrincipalType.UserAccount,
                EmployeeRole: EmployeeRole.Owner,
                SelectedStoreLocationId: { } locationId
            }
            || session.StoreLocations.All(location => location.Id != locationId))
        {
            return null;
        }

        return locationId;
    }

    private bool IsOwnerSession()
    {
        var session = _sessionContext.Session;
        return session is not null
            && session.PrincipalType == RuntimePrincipalType.UserAccount
            && session.EmployeeRole == EmployeeRole.Owner;
    }

    /// <summary>
    /// Runs the full owner and membership check again, so losing owner status mid-call also counts
    /// as the selection having changed.
    /// </summary>
    private bool IsStillSelected(Guid locationId)
    {
        var selected = CurrentOwnerLocationId();
        return selected.HasValue && selected.Value == locationId;
    }
}
