/*
 * Shows the store device activation dialog and returns its result.
 */
namespace ZALDEREL.Checklist.App.Services;

public interface IStoreDeviceActivationDialogService
{
    Task<StoreDeviceActivationDialogResult> ShowAsync();
}
