/*
 * Single-field record that carries an error message for device operations.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record StoreDeviceErrorResponse(
    string Message);
