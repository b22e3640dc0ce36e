/*
 * Immutable row describing one app installation with its organization, optional store location and
 * device, version and timestamps.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

/// <summary>
/// ProductId is the only optional parameter; callers that omit it get "unknown".
/// </summary>
public sealed record PlatformInstallationRow(
    Guid InstallationId,
    string InstallationType,
    Guid OrganizationId,
    string OrganizationName,
    Guid? StoreLocationId,
    string StoreLocationName,
    Guid? StoreDeviceId,
    string AppVersion,
    DateTime FirstSeenAtUtc,
    DateTime LastSeenAtUtc,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    bool IsActive,
    string ProductId = "unknown");
