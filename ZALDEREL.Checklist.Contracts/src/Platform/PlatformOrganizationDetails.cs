/*
 * Immutable record grouping one organization's row, optional trial, active and grace end times,
 * store locations, devices, paged installations and an evaluation timestamp.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

using ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Billing defaults to null when omitted.
/// </summary>
public sealed record PlatformOrganizationDetails(
    PlatformOrganizationRow Organization,
    DateTime? TrialEndsAtUtc,
    DateTime? ActiveUntilUtc,
    DateTime? GraceEndsAtUtc,
    IReadOnlyList<PlatformStoreLocationRow> StoreLocations,
    IReadOnlyList<PlatformDeviceRow> StoreDevices,
    PlatformPage<PlatformInstallationRow> Installations,
    double ActivityWindowHours,
    DateTime EvaluatedAtUtc,
    PlatformBillingDetails? Billing = null);
