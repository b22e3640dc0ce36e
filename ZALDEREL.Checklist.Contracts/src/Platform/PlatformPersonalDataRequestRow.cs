/*
 * Records for personal data requests: a stored row, plus inputs for creating a request and
 * changing its status.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

public sealed record PlatformPersonalDataRequestRow(
    Guid Id,
    string PublicRequestCode,
    string SubjectReference,
    string RequestType,
    string Status,
    string? Notes,
    DateTime RequestedAtUtc,
    DateTime? CompletedAtUtc);

/// <summary>
/// Carries only subject, type and optional notes; the row's id, code, status and timestamps are not
/// part of it.
/// </summary>
public sealed record PlatformPersonalDataRequestCreate(
    string SubjectReference,
    string RequestType,
    string? Notes = null);

public sealed record PlatformPersonalDataRequestStatusChange(
    string Status,
    string? Notes = null);
