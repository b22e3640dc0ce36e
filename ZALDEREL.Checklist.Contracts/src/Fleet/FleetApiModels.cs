/*
 * Immutable records with value equality carry fleet data: per-organization usage, per-deployment
 * reporting state, per-version installation totals and key-count pairs.
 */
namespace ZALDEREL.Checklist.Contracts.Fleet;

/// <summary>
/// The licensed count is nullable while the active counts are not, so an absent value stays
/// distinct from zero.
/// </summary>
public sealed record FleetOrganizationView(
    string? DeploymentId,
    string? DeploymentName,
    Guid OrganizationId,
    string? ProductId,
    string OrganizationDisplayName,
    string LifecycleStatus,
    string Plan,
    int? LicensedStoreLocationCount,
    int ActiveStoreLocationCount,
    int InstallationCount,
    int ActiveInstallationCount,
    DateTimeOffset? LastActivityAtUtc);

public sealed record FleetDeploymentView(
    string DeploymentId,
    string? DisplayName,
    string? ProductId,
    string? Environment,
    string? Region,
    string ApiVersion,
    string ProtocolVersion,
    string? ServerVersion,
    DateTimeOffset? FirstSeenAtUtc,
    DateTimeOffset? LastReportedAtUtc,
    bool IsEnabled,
    string State);

public sealed record FleetVersionView(
    string ProductId,
    string AppVersion,
    int InstallationCount,
    int ActiveInstallationCount,
    DateTimeOffset LastActivityAtUtc);

/// <summary>
/// Pairs any string key with a tally.
/// </summary>
public sealed record FleetCount(string Key, int Count);
