/*
 * Immutable records holding fleet-wide counts for a dashboard and the values offered for filtering
 * fleet views.
 */
namespace ZALDEREL.Checklist.Contracts.Fleet;

/// <summary>
/// RecentMinutes and LongOfflineHours carry the time windows, reported together with the counts and
/// the EvaluatedAtUtc timestamp.
/// </summary>
public sealed record FleetDashboard(
    int Organizations,
    int Installations,
    int ActiveInstallations,
    int LongOfflineInstallations,
    int OwnerClients,
    int StoreDevices,
    FleetCount[] Products,
    FleetCount[] Lifecycles,
    FleetVersionView[] Versions,
    DateTimeOffset EvaluatedAtUtc,
    int RecentMinutes,
    int LongOfflineHours);

public sealed record FleetFilterOptions(
    FleetCount[] Products,
    FleetDeploymentView[] Deployments,
    FleetOrganizationView[] Organizations,
    string[] Versions);
