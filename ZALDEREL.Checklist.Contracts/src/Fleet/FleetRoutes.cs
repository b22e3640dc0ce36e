/*
 * Defines the fleet endpoint paths and the names of the deployment and credential headers.
 */
namespace ZALDEREL.Checklist.Contracts.Fleet;

public static class FleetRoutes
{
    public const string Ingest = "/api/fleet/snapshots";
    public const string Admin = "/api/fleet/admin";
    public const string DeploymentHeader = "X-Fleet-Deployment";
    public const string CredentialHeader = "X-Fleet-Credential";
}
