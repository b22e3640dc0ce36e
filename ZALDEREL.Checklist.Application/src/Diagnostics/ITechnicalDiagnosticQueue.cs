using ZALDEREL.Checklist.Contracts.Telemetry;

namespace ZALDEREL.Checklist.Application.Diagnostics;

/// <summary>
/// Technical errors kept on this machine until a delivered snapshot acknowledges them.
/// </summary>
public interface ITechnicalDiagnosticQueue
{
    void Record(TechnicalDiagnosticEvent diagnosticEvent);

    TechnicalErrorSummary Summarize(DateTimeOffset now);

    void Acknowledge(DateTimeOffset throughUtc);
}
