namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// One backend call as the diagnostic log keeps it: names, counts and codes only, never a body,
/// token or address.
/// </summary>
public sealed record NetworkDiagnosticEvent(
    string Operation,
    string Principal,
    string Access,
    int Attempt,
    long DurationMs,
    string Outcome,
    int? HttpStatusCode,
    string? RequestId,
    string? ExceptionCategory);
