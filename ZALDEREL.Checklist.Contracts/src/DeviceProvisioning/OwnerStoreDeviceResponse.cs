/*
 * Per-device summary with identifier, active flag, and creation and update timestamps.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record OwnerStoreDeviceResponse(
    Guid StoreDeviceId,
    bool IsActive,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
