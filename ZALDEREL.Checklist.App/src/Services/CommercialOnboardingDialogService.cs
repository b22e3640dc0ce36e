/*
 * Gets an owner through email verification and first-store setup, returning the authentication
 * result or null. ShowAsync shows the email verification dialog and then accepts the local session
 * or a server refresh. CreateFirstStoreAsync loads onboarding state from the gateway and, if email
 * is unverified, retries once after the verification dialog. It then runs the onboarding window,
 * whose view model shares the gateway, authentication, PIN and PIN dialog services. A failure or a
 * dialog not closed with true yields null; gateway and verification failures also show a warning
 * box.
 */
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.App.Services;

public interface ICommercialOnboardingDialogService
{
    Task<ClientAuthenticationResult?> ShowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The class supplies its own public CreateFirstStoreAsync, which implicitly implements this
    /// member, so this fallback to ShowAsync applies only to implementations that omit it.
    /// </summary>
    Task<ClientAuthenticationResult?> CreateFirstStoreAsync(CancellationToken cancellationToken = default)
        => ShowAsync(cancellationToken);
}

public sealed class CommercialOnboardingDialogService : ICommercialOnboardingDialogService
{
    private readonly ICommercialOnboardingGateway _gateway;
    private readonly IOwnerAccountSecurityDialogService _accountSecurityDialogs;
    private readonly IClientAuthenticationService _authenticationService;
    private readonly IClientSupportService _supportService;
    private readonly IOwnerPinService _ownerPin;
    private readonly IOwnerPinDialogService _pinDialog;

    public CommercialOnboardingDialogService(
        ICommercialOnboardingGateway gateway,
        IOwnerAccountSecurityDialogService accountSecurityDialogs,
        IClientAuthenticationService authenticationService,
        IClientSupportService supportService,
        IOwnerPinService ownerPin,
        IOwnerPinDialogService pinDialog)
    {
        _gateway = gateway;
        _accountSecurityDialogs = accountSecurityDialogs;
        _authenticationService = authenticationService;
        _supportService = supportService;
        _ownerPin = ownerPin;
        _pinDialog = pinDialog;
    }

    /// <summary>
    /// Accepts the current session straight away only when it is flagged
    /// IsVerifiedMirinorRegistrant. Otherwise it refreshes from the server and returns null unless
    /// the refreshed session has an email verification time.
    /// </summary>
    public async Task<ClientAuthenticationResult?> ShowAsync(CancellationToken cancellationToken = default)
    {
        // The dialog is shown on every call, even when the session is already verified; its
        // outcome is not read, only the session state afterwards.
        await _accountSecurityDialogs.ShowEmailVerificationAsync();
        OnlineSession? verifiedSession = _authenticationService.GetCurrentSession();

        if (verifiedSession is not null
            && verifiedSession.IsVerifiedMirinorRegistrant)
        {
            return new ClientAuthenticationResult(
                ClientAuthenticationStatus.Authenticated,
                verifiedSession);
        }

        ClientAuthenticationResult refreshed =
            await _authenticationService.RefreshAsync(cancellationToken);
        // A null refreshed session and a session with no verification time both give null; the
        // refresh status itself is not consulted.
        return refreshed.Session?.EmailVerifiedAtUtc is null ? null : refreshed;
    }

    public async Task<ClientAuthenticationResult?> CreateFirstStoreAsync(
        CancellationToken cancellationToken = default)
    {
        CommercialOnboardingGatewayResult stateResult =
            await _gateway.GetStateAsync(cancellationToken);

        if (stateResult.Status != CommercialOnboardingGatewayStatus.Success
            || stateResult.State is null)
        {
            ShowError("Не удалось загрузить состояние первоначальной настройки.");
            return null;
        }

        // The gateway state is read again after the dialog because the dialog returns nothing. The
        // second read must both succeed and report EmailVerified true, which also means State is
        // non-null below.
        if (!stateResult.State.EmailVerified)
        {
            await _accountSecurityDialogs.ShowEmailVerificationAsync();
            stateResult = await _gateway.GetStateAsync(cancellationToken);
            if (stateResult.Status != CommercialOnboardingGatewayStatus.Success
                || stateResult.State?.EmailVerified != true)
            {
                ShowError("Подтвердите электронную почту, чтобы продолжить настройку.");
                return null;
            }
        }

        var viewModel = new CommercialOnboardingViewModel(
            stateResult.State,
            _gateway,
            _authenticationService,
            _ownerPin,
            _pinDialog);
        var window = new CommercialOnboardingWindow
        {
            SupportService = _supportService,
            DataContext = viewModel
        };

        // Only an explicit true dialog result hands back the view model's Result; any other close
        // gives null.
        return window.ShowDialog() == true ? viewModel.Result : null;
    }

    private static void ShowError(string message)
    {
        // With no running WPF Application the message is dropped, and callers still return null.
        if (System.Windows.Application.Current is null)
        {
            return;
        }

        ClientMessageBox.Show(
            message,
            "Первоначальная настройка",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
