using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Opens the owner PIN window in the mode the PIN state calls for. A signed-in owner works with the
/// organization's PIN; every other session with the PIN of this computer.
/// </summary>
public sealed class OwnerPinDialogService : IOwnerPinDialogService
{
    private readonly IOwnerPinService _ownerPinService;
    private readonly IServicePinResetService _servicePinResetService;
    private readonly IOnlineSessionContext _sessionContext;

    public OwnerPinDialogService(
        IOwnerPinService ownerPinService,
        IServicePinResetService servicePinResetService,
        IOnlineSessionContext sessionContext)
    {
        _ownerPinService = ownerPinService;
        _servicePinResetService = servicePinResetService;
        _sessionContext = sessionContext;
    }

    public async Task<bool> EnsureAdministrativeAccessAsync()
    {
        if (_ownerPinService.IsAdministrativeSessionUnlocked)
            return true;

        var state = await _ownerPinService.GetStateAsync();
        if (state.IsAdministrativeSessionUnlocked)
            return true;

        // Creating a PIN also unlocks the session. Only this computer's PIN can be recovered with
        // the service PIN.
        return state.IsConfigured
            ? Show(OwnerPinDialogMode.Unlock, canRecoverPin: !IsOnlineOwner)
            : Show(IsOnlineOwner ? OwnerPinDialogMode.OrganizationCreate : OwnerPinDialogMode.Create, canRecoverPin: false);
    }

    public async Task<bool> ChangePinAsync()
    {
        var state = await _ownerPinService.GetStateAsync();
        var mode = IsOnlineOwner
            ? state.IsConfigured ? OwnerPinDialogMode.OrganizationChange : OwnerPinDialogMode.OrganizationCreate
            : state.IsConfigured ? OwnerPinDialogMode.Change : OwnerPinDialogMode.Create;
        return Show(mode, canRecoverPin: false);
    }

    private bool IsOnlineOwner =>
        _sessionContext.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner };

    private bool Show(OwnerPinDialogMode mode, bool canRecoverPin)
    {
        var window = new OwnerPinWindow(_ownerPinService, _servicePinResetService, mode, canRecoverPin);
        // Before the main window exists (sign-in at start-up) the dialog opens unowned.
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        return window.ShowDialog() == true;
    }
}
