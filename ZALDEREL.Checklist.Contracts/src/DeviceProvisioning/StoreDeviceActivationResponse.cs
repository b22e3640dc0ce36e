/*
 * Activation result carrying the device ID, its store location ID and the secret string.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record StoreDeviceActivationResponse(
    Guid StoreDeviceId,
    Guid StoreLocationId,
    string DeviceSecret);
