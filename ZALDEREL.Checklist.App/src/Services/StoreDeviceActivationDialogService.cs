/*
 * Opens the store device activation window as a modal dialog, with a new view model built from the
 * injected authentication and support services, and returns the window's Result. ShowDialog blocks
 * until the window closes, so the returned task has already completed.
 */
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreDeviceActivationDialogService : IStoreDeviceActivationDialogService
{
    private readonly IStoreDeviceAuthenticationService _deviceAuthentication;
    private readonly IClientSupportService _support;

    public StoreDeviceActivationDialogService(
        IStoreDeviceAuthenticationService deviceAuthentication,
        IClientSupportService support)
    {
        _deviceAuthentication = deviceAuthentication;
        _support = support;
    }

    public Task<StoreDeviceActivationDialogResult> ShowAsync()
    {
        var viewModel = new StoreDeviceActivationViewModel(_deviceAuthentication, _support);
        var dialog = new StoreDeviceActivationWindow
        {
            DataContext = viewModel
        };
        dialog.ShowDialog();
        return Task.FromResult(dialog.Result);
    }
}
