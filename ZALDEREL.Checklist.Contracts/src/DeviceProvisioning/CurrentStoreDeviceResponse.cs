/*
 * Immutable record pairing a store device with its organization, store location and active flag.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record CurrentStoreDeviceResponse(
    Guid StoreDeviceId,
    Guid OrganizationId,
    string OrganizationName,
    Guid StoreLocationId,
    string StoreLocationName,
    bool IsActive);
