/*
 * Two immutable records carry one installation's fleet data: the view holds identity,
 * organization, version, status strings and several timestamps, and the bundle pairs a view with
 * human-readable text and its generation time.
 */
using ZALDEREL.Checklist.Contracts.Telemetry;

namespace ZALDEREL.Checklist.Contracts.Fleet;

/// <summary>
/// Technical is the only optional member and defaults to null when the argument is omitted.
/// </summary>
public sealed record FleetInstallationView(
    string DeploymentId,
    string DeploymentName,
    Guid InstallationId,
    string ProductId,
    Guid OrganizationId,
    string OrganizationDisplayName,
    string InstallationType,
    string AppVersion,
    DateTimeOffset FirstSeenAtSourceUtc,
    DateTimeOffset LastSeenAtSourceUtc,
    DateTimeOffset LastReportedAtRegistryUtc,
    DateTimeOffset ActivityObservedAtRegistryUtc,
    string StoreLocationDisplayName,
    string StoreDeviceStatus,
    string State,
    string LifecycleStatus,
    ClientTechnicalSnapshot? Technical = null);

public sealed record FleetInstallationDiagnosticBundle(
    FleetInstallationView Installation,
    string HumanReadable,
    DateTimeOffset GeneratedAtUtc);
