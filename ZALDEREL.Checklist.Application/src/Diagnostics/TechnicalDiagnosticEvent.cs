/*
 * Immutable record of one technical diagnostic, with optional context code.
 */
namespace ZALDEREL.Checklist.Application.Diagnostics;

public sealed record TechnicalDiagnosticEvent(
    string ErrorCode,
    string Component,
    string Operation,
    DateTimeOffset TimestampUtc,
    string Severity,
    bool Retryable,
    string? ContextCode = null);
