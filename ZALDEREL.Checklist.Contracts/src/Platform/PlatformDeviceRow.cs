/*
 * Flat immutable row that pairs a store device with its organization and location names,
 * installation count and last-seen activity.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

public sealed record PlatformDeviceRow(
    Guid Id,
    Guid OrganizationId,
    string OrganizationName,
    Guid StoreLocationId,
    string StoreLocationName,
    bool IsActive,
    DateTime CreatedAtUtc,
    int Installations,
    DateTime? LastSeenAtUtc,
    bool RecentlySeen);
