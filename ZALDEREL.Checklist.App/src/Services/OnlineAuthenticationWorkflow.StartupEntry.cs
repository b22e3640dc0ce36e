using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public sealed partial class OnlineAuthenticationWorkflow
{
    /// <summary>
    /// A computer bound to a store opens that store's workspace. Without a binding the owner's
    /// stored session is restored when asked for; otherwise the entry dialog decides between
    /// activation, owner login and registration.
    /// </summary>
    private async Task<bool> EnsureAuthenticatedCoreAsync(bool restoreStoredSession, CancellationToken cancellationToken)
    {
        var device = await RestoreDeviceWithinBudgetAsync();
        if (device.Status != StoreDeviceStatus.NoBinding)
            return await EnsureStoreDeviceAuthenticatedAsync(device, cancellationToken);

        if (restoreStoredSession)
        {
            var restored = await RunWithinStartupBudgetAsync(
                _authenticationService.RestoreSessionAsync,
                new ClientAuthenticationResult(ClientAuthenticationStatus.ServerUnavailable, null, "Сервер не ответил вовремя."));
            // Only a missing stored session goes on to the entry dialog; every other result,
            // failures included, is settled by the owner sign-in loop.
            if (restored.Status != ClientAuthenticationStatus.NoStoredSession)
                return await EnsureHumanAuthenticatedAsync(false, restored, cancellationToken: cancellationToken);
        }

        return await ShowInteractiveEntryAsync(cancellationToken);
    }

    /// <summary>
    /// A restore that outlasts the start-up budget counts as the server being unavailable.
    /// </summary>
    private Task<StoreDeviceResult> RestoreDeviceWithinBudgetAsync()
        => RunWithinStartupBudgetAsync(
            _deviceAuthenticationService.RestoreAsync,
            new StoreDeviceResult(StoreDeviceStatus.ServerUnavailable, Message: "Сервер не ответил вовремя."));
}
