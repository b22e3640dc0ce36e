/*
 * Gives IOwnerModeSessionController callers the store-device owner modes, reading the current mode
 * from the mode coordinator and the session context. A local owner session takes precedence over
 * an online owner session. ModeChanged is raised on every session change and on every coordinator
 * mode change, so subscribers can get repeated notifications for one switch. Activity, lock and
 * session-ending calls go to the owner PIN service.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.Services;

internal sealed class StoreDeviceOwnerModeSessionController : IOwnerModeSessionController
{
    private readonly IOnlineSessionContext _sessionContext;
    private readonly StoreDeviceModeCoordinator _modeCoordinator;
    private readonly ISecureStoreDeviceBindingStore _bindingStore;
    private readonly IOwnerPinService _ownerPinService;

    public StoreDeviceOwnerModeSessionController(
        IOnlineSessionContext sessionContext,
        StoreDeviceModeCoordinator modeCoordinator,
        ISecureStoreDeviceBindingStore bindingStore,
        IOwnerPinService ownerPinService)
    {
        _sessionContext = sessionContext;
        _modeCoordinator = modeCoordinator;
        _bindingStore = bindingStore;
        _ownerPinService = ownerPinService;
        _sessionContext.SessionChanged += (_, _) => ModeChanged?.Invoke(this, EventArgs.Empty);
        _modeCoordinator.ModeChanged += (_, _) => ModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public OwnerModeKind CurrentMode
    {
        get
        {
            // Checked first because during local owner mode the current session is the
            // store-device session, not an owner account.
            if (_modeCoordinator.HasLocalOwnerSession)
            {
                return OwnerModeKind.LocalOwner;
            }

            var session = _sessionContext.Session;
            if (session?.PrincipalType == RuntimePrincipalType.UserAccount
                && session.EmployeeRole == EmployeeRole.Owner)
            {
                return OwnerModeKind.OnlineOwner;
            }

            return OwnerModeKind.None;
        }
    }

    public event EventHandler ModeChanged;

    /// <summary>
    /// A local owner can always be tracked. An online owner can be tracked only when the secure
    /// store returns a successful binding with non-empty device and location IDs. Mode None never
    /// can.
    /// </summary>
    public async Task<bool> CanTrackCurrentModeAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentMode == OwnerModeKind.LocalOwner)
        {
            return true;
        }

        if (CurrentMode != OwnerModeKind.OnlineOwner)
        {
            return false;
        }

        var secureBinding = await _bindingStore.ReadAsync(cancellationToken);
        return secureBinding is not null
               && secureBinding.Status == SecureStoreDeviceBindingReadStatus.Success
               && secureBinding.Binding is not null
               && secureBinding.Binding.StoreDeviceId != Guid.Empty
               && secureBinding.Binding.StoreLocationId != Guid.Empty;
    }

    public async Task<bool> ReturnToEmployeeAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, because the coordinator call below takes no token.
        cancellationToken.ThrowIfCancellationRequested();
        if (CurrentMode == OwnerModeKind.None)
        {
            // Already in employee mode (None) counts as success without calling the coordinator.
            return true;
        }

        var result = await _modeCoordinator.ReturnOnlineOwnerToEmployeeAsync();
        // Any result other than success, such as a missing location or a needed activation, comes
        // back as false.
        return result.Succeeded;
    }

    public void RecordUserActivity()
    {
        _ownerPinService.RecordAdministrativeActivity();
    }

    public void LockAdministrativeSession()
    {
        _ownerPinService.Lock();
    }

    /// <summary>
    /// Ending the session has the same effect as an explicit lock: the administrative PIN session
    /// is locked.
    /// </summary>
    public void PrepareForSessionEnding()
    {
        _ownerPinService.Lock();
    }
}
