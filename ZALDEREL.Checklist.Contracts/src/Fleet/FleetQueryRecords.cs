/*
 * Immutable record shapes for fleet data: organizations, installations with an optional technical
 * snapshot, a status-only ingest result, and a generic page of items with total and paging values.
 */
using System.Text.Json.Serialization;
using ZALDEREL.Checklist.Contracts.Telemetry;

namespace ZALDEREL.Checklist.Contracts.Fleet;

/// <summary>
/// With this setting, System.Text.Json deserialization throws on JSON properties that have no
/// matching member, instead of ignoring them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FleetOrganization(
    Guid OrganizationId,
    string ProductId,
    string OrganizationDisplayName,
    string LifecycleStatus,
    string Plan,
    int? LicensedStoreLocationCount,
    int ActiveStoreLocationCount);

/// <summary>
/// Technical defaults to null, so callers may omit it when constructing the record.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FleetInstallation(
    Guid InstallationId,
    string ProductId,
    Guid OrganizationId,
    string OrganizationDisplayName,
    string InstallationType,
    string AppVersion,
    DateTimeOffset FirstSeenAtSourceUtc,
    DateTimeOffset LastSeenAtSourceUtc,
    Guid? StoreLocationId,
    string? StoreLocationDisplayName,
    Guid? StoreDeviceId,
    string StoreDeviceStatus,
    ClientTechnicalSnapshot? Technical = null);

public sealed record FleetIngestResult(string Status);

public sealed record FleetPage<T>(T[] Items, int Total, int Page, int PageSize);
