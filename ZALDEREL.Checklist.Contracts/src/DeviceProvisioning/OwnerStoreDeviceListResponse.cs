/*
 * Wraps a read-only list of per-device summaries in one response.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record OwnerStoreDeviceListResponse(
    IReadOnlyList<OwnerStoreDeviceResponse> Devices);
