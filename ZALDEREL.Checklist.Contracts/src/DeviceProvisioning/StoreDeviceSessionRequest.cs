/*
 * Request that pairs a device ID with its secret string, matching activation output.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record StoreDeviceSessionRequest(
    Guid StoreDeviceId,
    string DeviceSecret);
