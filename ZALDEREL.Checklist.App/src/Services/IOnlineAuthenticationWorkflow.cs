using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public interface IOnlineAuthenticationWorkflow
{
    /// <summary>
    /// True once a store device or an owner is signed in and the store is prepared. Start-up passes
    /// restoreStoredSession true, which first restores the owner's stored session; after a logout
    /// the sign-in dialog is offered at once.
    /// </summary>
    Task<bool> EnsureAuthenticatedAsync(bool restoreStoredSession);

    Task<bool> EnterOnlineOwnerAsync();

    Task<StoreDeviceResult> RestoreStoreDeviceAsync();
}
