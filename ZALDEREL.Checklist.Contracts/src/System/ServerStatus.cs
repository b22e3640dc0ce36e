/*
 * Holds the string values used for server health and readiness states.
 */
namespace ZALDEREL.Checklist.Contracts.System;

public static class ServerStatus
{
    public const string Healthy = "healthy";
    public const string Ready = "ready";
    public const string NotReady = "not_ready";
}
