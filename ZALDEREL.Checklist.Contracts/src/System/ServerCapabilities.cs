/*
 * Holds the current API protocol version and a capability name string.
 */
namespace ZALDEREL.Checklist.Contracts.System;

public static class ApiProtocolVersion
{
    public const int Current = 1;
}

public static class ServerCapabilities
{
    public const string TaskMetricsV1 = "task-metrics-v1";
}
