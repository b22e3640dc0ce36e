using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public interface IStoreDeviceProvisioningDialogService
{
    void ShowManagement();

    /// <summary>
    /// True means the owner confirmed disconnecting the device.
    /// </summary>
    bool ConfirmRevoke(string maskedDeviceId, string storeLocationName);

    void ShowCode(StoreDeviceActivationCode activationCode, string storeLocationName);

    void ShowError(StoreDeviceActivationCodeCreationStatus status);
}
