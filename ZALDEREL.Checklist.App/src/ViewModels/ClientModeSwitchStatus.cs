namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>
/// Outcome of switching a store computer between employee and owner modes.
/// </summary>
public enum ClientModeSwitchStatus
{
    Success,
    InvalidCurrentMode,
    OwnerPinRejected,
    OwnerAuthenticationFailed,
    MissingStoreLocation,
    DelegatedStoreUnavailable,
    StoreDeviceUnavailable,
    RequiresStoreDeviceActivation
}
