/*
 * Heartbeat reply carrying the UTC time the installation was last seen.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

public sealed record InstallationHeartbeatResponse(DateTime LastSeenAtUtc);
