/*
 * Switches a store device among employee, local owner and delegated employee modes. Local owner
 * mode lives only in memory, as the identity key of the store-device session that was unlocked
 * with the owner PIN. A session change to a different key clears it and locks the PIN. Returning
 * an online owner to employee does one of two things. On a device with no stored binding, it loads
 * the owner's store and enters delegated employee mode. Otherwise it restores the store-device
 * session through the authentication workflow. Mode changes, including those forwarded from the
 * delegated context, are announced through ModeChanged.
 */
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreDeviceModeCoordinator
{
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IOwnerPinDialogService _ownerPinDialogService;
    private readonly IOwnerPinService _ownerPinService;
    private readonly IOnlineAuthenticationWorkflow _authenticationWorkflow;
    private readonly ISecureStoreDeviceBindingStore _bindingStore;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    private readonly IStoreBootstrapService _bootstrap;
    /// <summary>
    /// Null outside local owner mode. Otherwise it holds the key of the store-device session that
    /// was current when the PIN was accepted.
    /// </summary>
    private StoreDeviceSessionKey _localOwnerDevice;

    public StoreDeviceModeCoordinator(
        IOnlineSessionContext sessionContext,
        IOwnerPinDialogService ownerPinDialogService,
        IOwnerPinService ownerPinService,
        IOnlineAuthenticationWorkflow authenticationWorkflow,
        ISecureStoreDeviceBindingStore bindingStore = null,
        IOwnerDelegatedEmployeeModeContext delegatedMode = null,
        IStoreBootstrapService bootstrap = null)
    {
        _sessionContext = sessionContext;
        _ownerPinDialogService = ownerPinDialogService;
        _ownerPinService = ownerPinService;
        _authenticationWorkflow = authenticationWorkflow;
        _bindingStore = bindingStore;
        _delegatedMode = delegatedMode;
        _bootstrap = bootstrap;
        // Record equality compares all three Guids. A switch to another device, location or
        // organization, or to a session with no full store-device key (null), therefore ends local
        // owner mode.
        _sessionContext.SessionChanged += (_, _) =>
        {
            if (_localOwnerDevice is not null && CurrentStoreDevice() != _localOwnerDevice)
            {
                _localOwnerDevice = null;
                _ownerPinService.Lock();
                ModeChanged?.Invoke(this, EventArgs.Empty);
            }
        };
        if (_delegatedMode is not null)
        {
            _delegatedMode.ModeChanged += (_, _) => ModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool HasLocalOwnerSession => _localOwnerDevice is not null
        && CurrentStoreDevice() == _localOwnerDevice;

    /// <summary>
    /// The "!= false" test counts a missing session, entitlement or flag as allowed. Only an
    /// explicit false blocks local owner mode.
    /// </summary>
    public bool IsLocalOwnerMode => HasLocalOwnerSession
        && _ownerPinService.IsAdministrativeSessionUnlocked
        && _sessionContext.Session?.Entitlement?.StoreDeviceMutationAllowed != false;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (a store-device session with a full key,
    /// not already in local owner mode) or delegated mode active.
    /// </summary>
    public bool CanEnterOnlineOwner =>
        CurrentStoreDevice() is not null && !IsLocalOwnerMode
        || _delegatedMode?.IsActive == true;

    /// <summary>
    /// Example: an online owner with a selected location gives true, but the same owner while
    /// delegated mode is active gives false.
    /// </summary>
    public bool CanReturnToEmployee =>
        HasLocalOwnerSession
        || (CurrentOnlineOwner()?.SelectedStoreLocationId.HasValue == true
            && _delegatedMode?.IsActive != true);

    public event EventHandler ModeChanged;

    public async Task<ClientModeSwitchResult> EnterOnlineOwnerAsync()
    {
        // From delegated mode, delegated state is first kept for a later return. A current owner
        // session is reused; if there is none, online owner sign-in runs. On failure the PIN is
        // locked and delegated mode stays entered.
        if (_delegatedMode?.IsActive == true)
        {
            _delegatedMode.PreserveForOwnerReturn();
            var ownerSession = CurrentOnlineOwner();
            if (ownerSession is null)
            {
                var authenticated = await _authenticationWorkflow.EnterOnlineOwnerAsync();
                ownerSession = CurrentOnlineOwner();
                if (!authenticated || ownerSession is null)
                {
                    _ownerPinService.Lock();
                    return new ClientModeSwitchResult(
                        ClientModeSwitchStatus.OwnerAuthenticationFailed);
                }
            }
            _delegatedMode.Exit();
            _ownerPinService.Lock();
            return new ClientModeSwitchResult(ClientModeSwitchStatus.Success);
        }
        var employeeSession = CurrentStoreDeviceSession();
        if (employeeSession is null)
        {
            return new ClientModeSwitchResult(ClientModeSwitchStatus.InvalidCurrentMode);
        }
        // Locking before the prompt makes the unlock check below reflect only this prompt.
        _ownerPinService.Lock();
        // The last condition rejects the switch if the current store-device key no longer matches
        // the one from before the prompt.
        if (!await _ownerPinDialogService.EnsureAdministrativeAccessAsync()
            || !_ownerPinService.IsAdministrativeSessionUnlocked
            || CurrentStoreDevice() != StoreDeviceSessionKey.From(employeeSession))
        {
            _ownerPinService.Lock();
            return new ClientModeSwitchResult(ClientModeSwitchStatus.OwnerPinRejected);
        }
        // The key comes from the session captured before the prompt, and the check above confirmed
        // it is still current.
        _localOwnerDevice = StoreDeviceSessionKey.From(employeeSession);
        ModeChanged?.Invoke(this, EventArgs.Empty);
        return new ClientModeSwitchResult(ClientModeSwitchStatus.Success);
    }

    public async Task<ClientModeSwitchResult> ReturnOnlineOwnerToEmployeeAsync()
    {
        // Leaving local owner mode needs no server call. Clearing the key and locking the PIN puts
        // the device back on its existing store-device session.
        if (_localOwnerDevice is not null)
        {
            _localOwnerDevice = null;
            _ownerPinService.Lock();
            ModeChanged?.Invoke(this, EventArgs.Empty);
            return new ClientModeSwitchResult(ClientModeSwitchStatus.Success);
        }
        var ownerSession = CurrentOnlineOwner();
        if (ownerSession is null)
        {
            return new ClientModeSwitchResult(ClientModeSwitchStatus.InvalidCurrentMode);
        }

        // Both the delegated path and the restore path report this location back, so an owner
        // without a selected location is refused here.
        if (ownerSession.SelectedStoreLocationId is not { } selectedLocationId)
        {
            return new ClientModeSwitchResult(ClientModeSwitchStatus.MissingStoreLocation);
        }

        // The delegated path applies only when all three optional services were supplied.
        // Otherwise the method goes straight to the store-device restore.
        if (_bindingStore is not null && _delegatedMode is not null && _bootstrap is not null)
        {
            var binding = await _bindingStore.ReadAsync();
            // With no binding on this device, the owner's store is loaded and delegated employee
            // mode is entered. Enter runs only if the bootstrap succeeded, with or without protected
            // local changes.
            if (binding.Status == SecureStoreDeviceBindingReadStatus.NotFound)
            {
                var bootstrap = await _bootstrap.BootstrapAsync(selectedLocationId);
                if (bootstrap.Status is StoreBootstrapStatus.Success
                    or StoreBootstrapStatus.SuccessWithProtectedLocalChanges
                    && _delegatedMode.Enter(selectedLocationId))
                {
                    _ownerPinService.Lock();
                    return new ClientModeSwitchResult(
                        ClientModeSwitchStatus.Success,
                        PreviousOwnerLocationId: selectedLocationId,
                        PreviousOwnerLocationName: ownerSession.SelectedStoreLocation?.Name,
                        EnteredDelegatedEmployeeMode: true);
                }
                // Reached when the bootstrap fails or delegated mode refuses to enter. The owner's
                // location goes back in the result for the caller.
                return new ClientModeSwitchResult(
                    ClientModeSwitchStatus.DelegatedStoreUnavailable,
                    PreviousOwnerLocationId: selectedLocationId,
                    PreviousOwnerLocationName: ownerSession.SelectedStoreLocation?.Name);
            }
            // Any other unsuccessful binding read fails without touching the session.
            if (binding.Status != SecureStoreDeviceBindingReadStatus.Success)
            {
                return new ClientModeSwitchResult(
                    ClientModeSwitchStatus.StoreDeviceUnavailable);
            }
        }
        // If the restore fails, the owner session is set back as current. NoBinding and
        // InvalidBinding ask for activation; anything else reports the device as unavailable.
        var restore = await _authenticationWorkflow.RestoreStoreDeviceAsync();
        if (!restore.IsAuthenticated)
        {
            _sessionContext.SetSession(ownerSession);
            _ownerPinService.Lock();
            var requiresActivation = restore.Status is StoreDeviceStatus.NoBinding
                or StoreDeviceStatus.InvalidBinding;
            return new ClientModeSwitchResult(
                requiresActivation
                    ? ClientModeSwitchStatus.RequiresStoreDeviceActivation
                    : ClientModeSwitchStatus.StoreDeviceUnavailable,
                restore,
                ownerSession.SelectedStoreLocationId,
                ownerSession.SelectedStoreLocation?.Name);
        }

        // On success the restored store-device session is current, and the owner's previous
        // location is still returned for the caller.
        _ownerPinService.Lock();
        return new ClientModeSwitchResult(
            ClientModeSwitchStatus.Success,
            restore,
            ownerSession.SelectedStoreLocationId,
            ownerSession.SelectedStoreLocation?.Name);
    }

    /// <summary>
    /// Null unless the current session is a store-device session with device, location and
    /// organization all set.
    /// </summary>
    private StoreDeviceSessionKey CurrentStoreDevice() =>
        CurrentStoreDeviceSession() is { } session
            && session.StoreDeviceId is { } storeDeviceId
            && session.SelectedStoreLocationId is { } locationId
            && session.OrganizationId is { } organizationId
                ? new StoreDeviceSessionKey(storeDeviceId, locationId, organizationId)
                : null;

    private OnlineSession CurrentStoreDeviceSession()
    {
        var session = _sessionContext.Session;
        return session?.PrincipalType == RuntimePrincipalType.StoreDevice
            ? session
            : null;
    }

    /// <summary>
    /// Only a user-account principal with the Owner role counts. Store-device sessions never do.
    /// </summary>
    private OnlineSession CurrentOnlineOwner()
    {
        var session = _sessionContext.Session;
        return session?.PrincipalType == RuntimePrincipalType.UserAccount
            && session.EmployeeRole == EmployeeRole.Owner
                ? session
                : null;
    }

    /// <summary>
    /// Value equality of this record is what the == and != comparisons in this class rely on.
    /// </summary>
    private sealed record StoreDeviceSessionKey(
        Guid StoreDeviceId,
        Guid StoreLocationId,
        Guid OrganizationId)
    {
        public static StoreDeviceSessionKey From(OnlineSession session) =>
            session?.StoreDeviceId is { } storeDeviceId
                && session.SelectedStoreLocationId is { } locationId
                && session.OrganizationId is { } organizationId
                    ? new StoreDeviceSessionKey(storeDeviceId, locationId, organizationId)
                    : null;
    }
}
