using ZALDEREL.Checklist.Contracts.Telemetry;

namespace ZALDEREL.Checklist.Application.Diagnostics;

/// <summary>
/// The update check's latest state, reported in every technical snapshot.
/// </summary>
public interface IUpdateTelemetryState
{
    TechnicalUpdateHealth Current { get; }

    void Set(string state, DateTimeOffset? checkedAtUtc, string result, string? availableVersion = null);
}
