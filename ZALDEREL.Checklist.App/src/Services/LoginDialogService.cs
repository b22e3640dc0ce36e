/*
 * Chooses the sign-in path. When the server reports initial owner setup as available and required,
 * the setup window is shown; otherwise the login window is. Registration can hand off to login,
 * and the login window reopens after each password recovery request. Each path returns the view
 * model's result on a true dialog result and null otherwise.
 */
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.App.Services;

public interface ILoginDialogService
{
    Task<ClientAuthenticationResult?> ShowAsync();

    /// <summary>
    /// LoginDialogService supplies its own ShowRegistrationAsync, which implicitly implements this
    /// member, so this fallback to ShowAsync applies only to other implementations.
    /// </summary>
    Task<ClientAuthenticationResult?> ShowRegistrationAsync() => ShowAsync();
}

public sealed class LoginDialogService : ILoginDialogService
{
    private readonly IClientAuthenticationService _authenticationService;
    private readonly IInitialOwnerSetupService _initialOwnerSetupService;
    private readonly IOwnerAccountSecurityDialogService? _ownerAccountSecurityDialogService;
    private readonly IClientSupportService? _supportService;

    public LoginDialogService(
        IClientAuthenticationService authenticationService,
        IInitialOwnerSetupService initialOwnerSetupService,
        IOwnerAccountSecurityDialogService? ownerAccountSecurityDialogService = null,
        IClientSupportService? supportService = null)
    {
        _authenticationService = authenticationService;
        _initialOwnerSetupService = initialOwnerSetupService;
        _ownerAccountSecurityDialogService = ownerAccountSecurityDialogService;
        _supportService = supportService;
    }

    public async Task<ClientAuthenticationResult?> ShowAsync()
    {
        InitialOwnerSetupAvailability setup =
            await _initialOwnerSetupService.GetAvailabilityAsync();
        // Any other availability status, or setup that is not required, falls through to the
        // normal login window.
        if (setup.Status == InitialOwnerSetupAvailabilityStatus.Available
            && setup.IsRequired)
        {
            // Setup that is required but not enabled cannot proceed. The user only sees an
            // information message, and null is returned without offering login.
            if (!setup.IsEnabled)
            {
                ClientMessageBox.Show(
                    "Сервер ещё не разрешил безопасную первичную настройку владельца. " +
                    "Настройте одноразовый код установки на сервере и повторите запуск.",
                    "Первичная настройка владельца",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return null;
            }

            var setupViewModel = new InitialOwnerSetupViewModel(
                _initialOwnerSetupService,
                _authenticationService);
            var setupWindow = new InitialOwnerSetupWindow
            {
                DataContext = setupViewModel
            };

            return setupWindow.ShowDialog() == true
                ? setupViewModel.Result
                : null;
        }

        return await ShowLoginWindowAsync();
    }

    public async Task<ClientAuthenticationResult?> ShowRegistrationAsync()
    {
        var viewModel = new OwnerRegistrationViewModel(_authenticationService);
        var window = new OwnerRegistrationWindow
        {
            DataContext = viewModel,
            SupportService = _supportService
        };

        bool? dialogResult = window.ShowDialog();
        if (dialogResult == true)
        {
            return viewModel.Result;
        }

        // A result other than true counts as cancellation unless the window recorded a login
        // request; in that case the login loop takes over.
        return window.LoginRequested
            ? await ShowLoginWindowAsync()
            : null;
    }

    private async Task<ClientAuthenticationResult?> ShowLoginWindowAsync()
    {
        while (true)
        {
            // A new view model and window are built on each pass because a closed WPF window
            // cannot be shown again.
            var viewModel = new LoginViewModel(_authenticationService);
            var window = new LoginWindow
            {
                DataContext = viewModel,
                SupportService = _supportService
            };

            if (window.ShowDialog() == true)
            {
                return viewModel.Result;
            }

            // Without a recovery request, or without the optional security dialog service, closing
            // the login window ends with null; after recovery the loop shows login again.
            if (!window.PasswordRecoveryRequested
                || _ownerAccountSecurityDialogService is null)
            {
                return null;
            }

            await _ownerAccountSecurityDialogService.ShowPasswordRecoveryAsync();
        }
    }
}
