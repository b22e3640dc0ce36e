/*
 * Outcomes of the store device activation dialog, where Cancelled is the default value.
 */
namespace ZALDEREL.Checklist.App.Services;

public enum StoreDeviceActivationDialogResult
{
    Cancelled,
    Activated,
    OwnerLogin,
    OwnerRegistration
}
