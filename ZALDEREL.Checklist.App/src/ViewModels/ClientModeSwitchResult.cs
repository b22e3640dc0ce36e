/*
 * Carries the outcome of a client mode switch together with the device result and the owner's
 * previous store.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed record ClientModeSwitchResult(
    ClientModeSwitchStatus Status,
    StoreDeviceResult? StoreDeviceResult = null,
    Guid? PreviousOwnerLocationId = null,
    string? PreviousOwnerLocationName = null,
    bool EnteredDelegatedEmployeeMode = false)
{
    public bool Succeeded => Status == ClientModeSwitchStatus.Success;

    /// <summary>
    /// True only when the switch succeeded and a previous store id and a device are both present
    /// and differ.
    /// </summary>
    public bool ReturnedToDifferentStore =>
        Succeeded &&
        PreviousOwnerLocationId.HasValue &&
        StoreDeviceResult?.Device is { } device &&
        PreviousOwnerLocationId.Value != device.StoreLocationId;
}
