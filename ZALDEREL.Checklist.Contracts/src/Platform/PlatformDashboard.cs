/*
 * Immutable data shapes: one platform-wide summary of counts, entitlement tallies and version
 * rows, and one row per organization with its counts, last activity, entitlement statuses and
 * branding.
 */
using ZALDEREL.Checklist.Contracts.Entitlements;

namespace ZALDEREL.Checklist.Contracts.Platform;

/// <summary>
/// The record does no validation, so nothing enforces that active plus inactive equals the total.
/// </summary>
public sealed record PlatformDashboard(
    int OrganizationsTotal,
    int ActiveOrganizations,
    int InactiveOrganizations,
    IReadOnlyDictionary<string, int> EntitlementCounts,
    int StoreLocationsTotal,
    int StoreDevicesTotal,
    int InstallationsTotal,
    int OwnerClientInstallations,
    int StoreDeviceInstallations,
    int ActiveInstallations,
    double ActivityWindowHours,
    DateTime EvaluatedAtUtc,
    IReadOnlyList<PlatformVersionRow> Versions
);

/// <summary>
/// Subscription and Products default to null, so callers may omit them.
/// </summary>
public sealed record PlatformOrganizationRow(
    Guid Id,
    string Name,
    string OwnerEmail,
    DateTime CreatedAtUtc,
    bool IsActive,
    int StoreLocations,
    int StoreDevices,
    int Installations,
    DateTime? LastSeenAtUtc,
    IReadOnlyList<string> AppVersions,
    string ConfiguredEntitlementStatus,
    string EffectiveEntitlementStatus,
    string BrandId,
    string ThemeId,
    long BrandVersion,
    SubscriptionSnapshot? Subscription = null,
    IReadOnlyList<string>? Products = null
);
