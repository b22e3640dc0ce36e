/*
 * Immutable record pairing an Id with an EmployeeId, plus an active flag, a revision and UTC
 * timestamps.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record BootstrapEmployeeLocation(
    Guid Id,
    Guid EmployeeId,
    bool IsActive,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
