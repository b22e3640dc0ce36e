using System.Windows;
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.App.Services;

public sealed class OwnerModeWindowCloser : IOwnerModeWindowCloser
{
    /// <summary>
    /// Windows that only the owner opens. The newest is closed first, so a nested dialog goes
    /// before the dialog that opened it.
    /// </summary>
    public void CloseOwnerModeWindows()
    {
        if (System.Windows.Application.Current is not { } application)
            return;

        foreach (var window in application.Windows.OfType<Window>().Reverse().ToList())
        {
            if (window is OwnerPinWindow or OwnerPinRecoveryWindow or RulesManagementWindow or TaskEditorWindow
                or OwnerStoreLocationsWindow or StoreLocationCreationWindow or OwnerDevicesWindow
                or StoreDeviceProvisioningWindow or OwnerBillingWindow or StoreLimitWindow)
            {
                window.Close();
            }
        }
    }
}
