/*
 * Signs the desktop client in, either by restoring a store-device binding or by restoring or
 * creating a user session. When a restore fails, it leads the user through activation, login,
 * registration, email verification, location selection and upgrade dialogs until a usable session
 * exists or the user gives up. Human sign-in is a loop over ClientAuthenticationResult statuses,
 * where each dialog or service call produces the next result. Device sign-in checks
 * StoreDeviceResult statuses and then opens the store workspace through the connectivity
 * coordinator and the bootstrap workflow. The shared IOnlineSessionContext is read after these
 * calls to check the role and the cached location.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.Services;

public sealed partial class OnlineAuthenticationWorkflow : IOnlineAuthenticationWorkflow
{
    private readonly IClientAuthenticationService _authenticationService;
    private readonly IStoreDeviceAuthenticationService _deviceAuthenticationService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly ILoginDialogService _loginDialogService;
    private readonly IStoreDeviceActivationDialogService _activationDialogService;
    private readonly IStoreLocationSelectionDialogService _locationSelectionDialogService;
    private readonly IStoreBootstrapWorkflow _bootstrapWorkflow;
    /// <summary>
    /// Pushes pending changes and exposes the connectivity snapshot that OpenDeviceWorkspaceAsync
    /// reads.
    /// </summary>
    private readonly IStoreDeviceConnectivityCoordinator _storeSync;
    /// <summary>
    /// Decides whether a cached store location may be used without reaching the server.
    /// </summary>
    private readonly IStoreDeviceOfflineAccessPolicy _offlineAccess;
    private readonly IOwnerPinService _ownerPinService;
    private readonly IOwnerPinDialogService _ownerPinDialogService;
    /// <summary>
    /// Optional: when null, a session pending email verification is logged out instead of
    /// continued.
    /// </summary>
    private readonly ICommercialOnboardingDialogService? _commercialOnboarding;
    /// <summary>
    /// Optional; it is handed to the upgrade window as is, null included.
    /// </summary>
    private readonly IClientSupportService? _supportService;
    /// <summary>
    /// Total time allowed for a startup restore, taken from the given options or from
    /// StoreBootstrapRetryOptions.Default.
    /// </summary>
    private readonly TimeSpan _startupBudget;

    public OnlineAuthenticationWorkflow(
        IClientAuthenticationService authenticationService,
        IStoreDeviceAuthenticationService deviceAuthenticationService,
        IOnlineSessionContext sessionContext,
        ILoginDialogService loginDialogService,
        IStoreDeviceActivationDialogService activationDialogService,
        IStoreLocationSelectionDialogService locationSelectionDialogService,
        IStoreBootstrapWorkflow bootstrapWorkflow,
        IStoreDeviceConnectivityCoordinator storeSync,
        IStoreDeviceOfflineAccessPolicy offlineAccess,
        IOwnerPinService ownerPinService,
        IOwnerPinDialogService ownerPinDialogService,
        StoreBootstrapRetryOptions? startupOptions = null,
        ICommercialOnboardingDialogService? commercialOnboarding = null,
        IClientSupportService? supportService = null)
    {
        _authenticationService = authenticationService;
        _deviceAuthenticationService = deviceAuthenticationService;
        _sessionContext = sessionContext;
        _loginDialogService = loginDialogService;
        _activationDialogService = activationDialogService;
        _locationSelectionDialogService = locationSelectionDialogService;
        _bootstrapWorkflow = bootstrapWorkflow;
        _storeSync = storeSync;
        _offlineAccess = offlineAccess;
        _ownerPinService = ownerPinService;
        _ownerPinDialogService = ownerPinDialogService;
        _commercialOnboarding = commercialOnboarding;
        _supportService = supportService;
        _startupBudget = (startupOptions ?? StoreBootstrapRetryOptions.Default).TotalBudget;
    }

    public Task<bool> EnsureAuthenticatedAsync(bool restoreStoredSession = true)
        => EnsureAuthenticatedCoreAsync(restoreStoredSession, CancellationToken.None);

    public Task<bool> EnterOnlineOwnerAsync()
        => EnterOnlineOwnerCoreAsync(CancellationToken.None);

    /// <summary>
    /// Succeeds only when the resulting session is a user account with the Owner role. Any other
    /// session that passes authentication is logged out and false is returned.
    /// </summary>
    private async Task<bool> EnterOnlineOwnerCoreAsync(CancellationToken cancellationToken)
    {
        // The restore result is passed as the initial result, so the false restoreStoredSession
        // flag does not start a second restore.
        var restoreResult = await _authenticationService.RestoreSessionAsync(cancellationToken);
        if (!await EnsureHumanAuthenticatedAsync(false, restoreResult, cancellationToken: cancellationToken))
            return false;

        var session = _sessionContext.Session;
        if (session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner })
            return true;

        await _authenticationService.LogoutAsync(cancellationToken);
        return false;
    }

    public Task<StoreDeviceResult> RestoreStoreDeviceAsync()
        => RestoreStoreDeviceCoreAsync(CancellationToken.None);

    /// <summary>
    /// An unauthenticated restore result goes back to the caller unchanged. An authenticated one
    /// must also open its store data.
    /// </summary>
    private async Task<StoreDeviceResult> RestoreStoreDeviceCoreAsync(CancellationToken cancellationToken)
    {
        var result = await RestoreDeviceWithinBudgetAsync();
        if (!result.IsAuthenticated)
            return result;

        // Silent restore: showFailure is false, so no message box appears. A failed completion is
        // reported as LocalWorkspaceUnavailable for the same device.
        return await CompleteStoreDeviceRestoreAsync(result, false, cancellationToken)
            ? result
            : new StoreDeviceResult(StoreDeviceStatus.LocalWorkspaceUnavailable, result.Device, "Не удалось открыть данные подключённой торговой точки.");
    }

    /// <summary>
    /// Interactive counterpart of the silent restore. An authenticated result is completed with
    /// failures shown, and internet or server problems end with a warning. A malformed response
    /// offers the upgrade window and retries. Any other status falls through to the activation
    /// dialog, whose choice leads to owner login, owner registration or the device workspace.
    /// </summary>
    private async Task<bool> EnsureStoreDeviceAuthenticatedAsync(StoreDeviceResult initialResult, CancellationToken cancellationToken)
    {
        var result = initialResult;

        // Only an incompatible server response (MalformedResponse) repeats the loop, and only after
        // the user confirms the upgrade dialog. Each pass restores the device again.
        while (true)
        {
            if (result.IsAuthenticated)
                return await CompleteStoreDeviceRestoreAsync(result, true, cancellationToken);

            // These two statuses stop here with a warning and never reach the activation dialog.
            if (result.Status is StoreDeviceStatus.FirstConnectionRequiresInternet or StoreDeviceStatus.ServerUnavailable)
            {
                ClientMessageBox.Show(result.Message ?? "Для первого подключения требуется интернет.", ProductProfiles.Current.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (result.Status != StoreDeviceStatus.MalformedResponse)
                break;

            var upgradeDialog = new ServerUnavailableWindow(_supportService);
            // ShowDialog returns bool?, so only an explicit true continues; false or null ends the
            // flow.
            if (upgradeDialog.ShowDialog() != true)
                return false;

            result = await _deviceAuthenticationService.RestoreAsync(cancellationToken);
        }

        // The binding warning appears only while a WPF Application exists. The activation dialog
        // follows in either case.
        if (result.Status is StoreDeviceStatus.InvalidBinding
            && System.Windows.Application.Current is not null)
        {
            ClientMessageBox.Show(
                result.Message ?? ProductTerminology.Current(
                    "Привязка этого магазина недействительна. Обратитесь к владельцу.",
                    "Привязка этой точки недействительна. Обратитесь к владельцу."),
                ProductProfiles.Current.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        var activationChoice = await _activationDialogService.ShowAsync();
        if (activationChoice == StoreDeviceActivationDialogResult.Cancelled)
            return false;

        if (activationChoice == StoreDeviceActivationDialogResult.OwnerLogin)
            return await EnsureHumanAuthenticatedAsync(false, cancellationToken: cancellationToken);

        if (activationChoice == StoreDeviceActivationDialogResult.OwnerRegistration)
            return await EnsureHumanAuthenticatedAsync(false, showRegistration: true, cancellationToken: cancellationToken);

        // Any remaining choice, such as Activated, opens the device workspace with failures shown.
        return await OpenDeviceWorkspaceAsync(true, cancellationToken);
    }

    /// <summary>
    /// Offers the activation dialog with no restore attempt. Only Activated opens the workspace,
    /// and any unlisted choice, Cancelled included, returns false.
    /// </summary>
    private async Task<bool> ShowInteractiveEntryAsync(CancellationToken cancellationToken)
    {
        var activationChoice = await _activationDialogService.ShowAsync();
        return activationChoice switch
        {
            StoreDeviceActivationDialogResult.Activated => await OpenDeviceWorkspaceAsync(true, cancellationToken),
            StoreDeviceActivationDialogResult.OwnerLogin => await EnsureHumanAuthenticatedAsync(false, cancellationToken: cancellationToken),
            StoreDeviceActivationDialogResult.OwnerRegistration => await EnsureHumanAuthenticatedAsync(false, showRegistration: true, cancellationToken: cancellationToken),
            _ => false
        };
    }

    /// <summary>
    /// showFailure decides whether a refusal is explained in a message box: the silent restore
    /// passes false and the interactive flow passes true. Statuses other than the two checked below
    /// go on to OpenDeviceWorkspaceAsync.
    /// </summary>
    private async Task<bool> CompleteStoreDeviceRestoreAsync(
        StoreDeviceResult result,
        bool showFailure,
        CancellationToken cancellationToken)
    {
        // An online session is accepted as is, with no push or store bootstrap. A restricted offline
        // session, whose offline access is not confirmed, is never accepted.
        if (result.Status == StoreDeviceStatus.Authenticated)
            return true;

        if (result.Status == StoreDeviceStatus.RestrictedOffline)
        {
            if (showFailure)
                ClientMessageBox.Show(result.Message ?? "Право offline-доступа не подтверждено.", ProductProfiles.Current.Name, MessageBoxButton.OK, MessageBoxImage.Warning);

            return false;
        }

        return await OpenDeviceWorkspaceAsync(showFailure, cancellationToken);
    }

    /// <summary>
    /// Pushes pending local changes first, then decides from the connectivity snapshot. When
    /// online, the current store is bootstrapped from the server. Otherwise the workspace opens on
    /// cached data if the sync-problem state or the offline access policy allows it, and is refused
    /// if neither does.
    /// </summary>
    private async Task<bool> OpenDeviceWorkspaceAsync(bool showFailure, CancellationToken cancellationToken)
    {
        // The push result is discarded; only the snapshot read afterwards is used.
        _ = await _storeSync.PushPendingAsync(cancellationToken);
        if (_storeSync.Current.Status == StoreConnectivityStatus.Online)
            return await _bootstrapWorkflow.EnsureCurrentStoreAsync(cancellationToken);

        var snapshot = _storeSync.Current;
        // Sync-problem state: nothing left pending, at least one item rejected, an earlier
        // successful bootstrap, offline fallback allowed and no blocking flag. The workspace then
        // opens on cached data.
        if (snapshot is { Status: StoreConnectivityStatus.SyncProblem, PendingCount: 0, RejectedCount: > 0 }
            && snapshot.LastSuccessfulBootstrapAtUtc is not null
            && snapshot.OfflineFallbackAllowed
            && !snapshot.BindingInvalid && !snapshot.AccessRefreshRequired && !snapshot.ServerUpgradeRequired)
        {
            return true;
        }

        var session = _sessionContext.Session;
        // Short-circuits: the offline policy is asked only when fallback is allowed and the
        // session has a selected location. Example: with fallback allowed but
        // SelectedStoreLocationId null, the result is false and CanUseAsync is never called.
        var cacheAccountIsTrusted = _storeSync.Current.OfflineFallbackAllowed
            && session?.SelectedStoreLocationId is { } cachedLocationId
            && await _offlineAccess.CanUseAsync(cachedLocationId, cancellationToken);

        if (cacheAccountIsTrusted)
            return true;

        if (showFailure)
        {
            // A suspended entitlement gets its own message. Every other failure is reported as
            // needing internet.
            ClientMessageBox.Show(
                session?.Entitlement?.EffectiveStatus == OrganizationEntitlementStatus.Suspended
                    ? ProductTerminology.Current(
                        "Доступ к магазину приостановлен. Подписка организации приостановлена.",
                        "Доступ к точке приостановлен. Подписка организации приостановлена.")
                    : ProductTerminology.Current("Для загрузки данных подключённого магазина требуется интернет.", "Для загрузки данных подключённой точки требуется интернет."),
                ProductProfiles.Current.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return false;
    }

    /// <summary>
    /// Loops until some status ends the flow. Each status either returns, or replaces result with
    /// the outcome of a dialog or service call and goes round again. A null result or
    /// NoStoredSession opens the login dialog, and showRegistration makes only the first such
    /// dialog the registration form. Error statuses log out and reset result to null, which brings
    /// the user back to the login dialog.
    /// </summary>
    private async Task<bool> EnsureHumanAuthenticatedAsync(
        bool restoreStoredSession,
        ClientAuthenticationResult? initialResult = null,
        bool showRegistration = false,
        CancellationToken cancellationToken = default)
    {
        // With no initial result and restoreStoredSession false, result starts as null, so the
        // login dialog opens at once.
        var result = initialResult ?? (restoreStoredSession ? await _authenticationService.RestoreSessionAsync(cancellationToken) : null);

        while (true)
        {
            if (result is null || result.Status is ClientAuthenticationStatus.NoStoredSession)
            {
                result = showRegistration
                    ? await _loginDialogService.ShowRegistrationAsync()
                    : await _loginDialogService.ShowAsync();
                // Cleared so that any later return to the dialog shows login, not registration.
                showRegistration = false;

                // A null result from the dialog ends the flow with false.
                if (result is null)
                    return false;

                continue;
            }

            switch (result.Status)
            {
                case ClientAuthenticationStatus.PendingEmailVerification:
                    // Without the onboarding dialog the pending session cannot go further here, so
                    // it is logged out.
                    if (_commercialOnboarding is null)
                    {
                        await _authenticationService.LogoutAsync(cancellationToken);
                        return false;
                    }

                    result = await _commercialOnboarding.ShowAsync(cancellationToken);
                    if (result is null)
                        return false;

                    continue;

                case ClientAuthenticationStatus.Authenticated:
                    // A session whose verified-registrant flag is true is accepted with no store
                    // bootstrap and no PIN check.
                    if (result.Session?.IsVerifiedMirinorRegistrant == true)
                        return true;

                    var autonomousSession = result.Session;
                    // An owner with no selected location skips the store bootstrap but must still
                    // have an owner PIN.
                    if (autonomousSession is { EmployeeRole: EmployeeRole.Owner } &&
                        autonomousSession.SelectedStoreLocationId is null)
                        return await EnsureOwnerPinConfiguredAsync();

                    // Every other authenticated session needs its current store bootstrapped
                    // before the PIN check.
                    if (!await _bootstrapWorkflow.EnsureCurrentStoreAsync(cancellationToken))
                        return false;

                    return await EnsureOwnerPinConfiguredAsync();

                case ClientAuthenticationStatus.LocationSelectionRequired:
                    // Without a session there are no locations to offer, so the loop restarts at
                    // the login dialog.
                    if (result.Session is null)
                    {
                        result = null;
                        continue;
                    }

                    var selectedLocation = await _locationSelectionDialogService.SelectAsync(
                        result.Session.StoreLocations,
                        result.Session.SelectedStoreLocationId,
                        true);

                    // Declining the selection signs out the half-finished session.
                    if (selectedLocation is null)
                    {
                        await _authenticationService.LogoutAsync(cancellationToken);
                        return false;
                    }

                    // The answer to the selection becomes the next result, which the loop checks
                    // again like any other.
                    result = await _authenticationService.SelectLocationAsync(selectedLocation.Value, cancellationToken);
                    continue;

                case ClientAuthenticationStatus.IncompatibleProtocol:
                    var upgradeDialog = new ServerUnavailableWindow(_supportService);
                    if (upgradeDialog.ShowDialog() != true)
                        return false;

                    // After the user confirms the upgrade window, the stored session is restored
                    // again.
                    result = await _authenticationService.RestoreSessionAsync(cancellationToken);
                    continue;

                // The user is told, signed out and returned to the login dialog.
                case ClientAuthenticationStatus.PlatformAdministratorWithoutStore:
                    ClientMessageBox.Show(
                        "Администрирование платформы будет доступно в отдельном интерфейсе",
                        ProductProfiles.Current.Name,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    await _authenticationService.LogoutAsync(cancellationToken);
                    result = null;
                    continue;

                case ClientAuthenticationStatus.NoAvailableStoreLocations:
                    ClientMessageBox.Show(
                        "Для пользователя нет доступных торговых точек.",
                        ProductProfiles.Current.Name,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    await _authenticationService.LogoutAsync(cancellationToken);
                    result = null;
                    continue;

                // All four failures share one error message and a logout, then go back to the
                // login dialog.
                case ClientAuthenticationStatus.MalformedResponse:
                case ClientAuthenticationStatus.SecureStorageFailure:
                case ClientAuthenticationStatus.ServerUnavailable:
                case ClientAuthenticationStatus.InvalidSession:
                    ClientMessageBox.Show(result.Message ?? "Не удалось восстановить online-сессию.", ProductProfiles.Current.Name, MessageBoxButton.OK, MessageBoxImage.Error);
                    await _authenticationService.LogoutAsync(cancellationToken);
                    result = null;
                    continue;

                // An unlisted status is dropped without a logout, and the login dialog opens
                // again.
                default:
                    result = null;
                    continue;
            }
        }
    }

    /// <summary>
    /// Runs action with a token that cancels once _startupBudget has passed. Only a cancellation
    /// caused by this budget becomes timeoutResult; other exceptions, and cancellations from other
    /// sources, propagate. Example: with a 10-second budget, an action that honours its token and
    /// is still running at 10 seconds yields timeoutResult.
    /// </summary>
    private async Task<T> RunWithinStartupBudgetAsync<T>(
        Func<CancellationToken, Task<T>> action,
        T timeoutResult)
    {
        using var budget = new CancellationTokenSource(_startupBudget);
        try
        {
            return await action(budget.Token);
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested)
        {
            return timeoutResult;
        }
    }

    /// <summary>
    /// A configured PIN passes at once. Otherwise the change-PIN dialog's result decides, so
    /// declining to set a PIN makes sign-in return false.
    /// </summary>
    private async Task<bool> EnsureOwnerPinConfiguredAsync()
    {
        var pin = await _ownerPinService.GetStateAsync();
        return pin.IsConfigured || await _ownerPinDialogService.ChangePinAsync();
    }
}
