/*
 * Opens the owner's account-security dialogs modally: email verification, prefilled with the
 * current session's email, and password recovery. Each window gets a new view model built on the
 * shared security service. Since ShowDialog blocks, each method returns its completed task only
 * after the window closes.
 */
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.App.Services;

public sealed class OwnerAccountSecurityDialogService : IOwnerAccountSecurityDialogService
{
    private readonly IClientOwnerAccountSecurityService _securityService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IClientSupportService _supportService;

    public OwnerAccountSecurityDialogService(
        IClientOwnerAccountSecurityService securityService,
        IOnlineSessionContext sessionContext,
        IClientSupportService supportService)
    {
        _securityService = securityService;
        _sessionContext = sessionContext;
        _supportService = supportService;
    }

    public Task ShowEmailVerificationAsync()
    {
        // With no session the view model receives a null email.
        var dialog = new EmailVerificationWindow
        {
            SupportService = _supportService,
            DataContext = new EmailVerificationViewModel(_securityService, _sessionContext.Session?.Email)
        };

        dialog.ShowDialog();
        return Task.CompletedTask;
    }

    public Task ShowPasswordRecoveryAsync()
    {
        var dialog = new PasswordRecoveryWindow
        {
            DataContext = new PasswordRecoveryViewModel(_securityService)
        };

        dialog.ShowDialog();
        return Task.CompletedTask;
    }
}
