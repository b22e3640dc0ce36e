/*
 * Collects the platform API paths as compile-time string constants.
 */
using ZALDEREL.Checklist.Contracts.Authentication;

namespace ZALDEREL.Checklist.Contracts.Platform;

public static class PlatformRoutes
{
    /// <summary>
    /// Each path below repeats this prefix as its own literal, so changing Root does not change
    /// them.
    /// </summary>
    public const string Root = "/api/platform";
    public const string Login = "/api/platform/auth/login";
    public const string Dashboard = "/api/platform/dashboard";
    public const string Organizations = "/api/platform/organizations";
    public const string Customers = "/api/platform/customers";
    public const string Installations = "/api/platform/installations";
    public const string Devices = "/api/platform/devices";
    public const string Versions = "/api/platform/versions";
    public const string PersonalDataRequests = "/api/platform/privacy/requests";
    public const string PilotReadiness = "/api/platform/pilot-readiness";
    /// <summary>
    /// Heartbeat lives under /api/installations, outside the Root prefix.
    /// </summary>
    public const string Heartbeat = "/api/installations/heartbeat";
}
