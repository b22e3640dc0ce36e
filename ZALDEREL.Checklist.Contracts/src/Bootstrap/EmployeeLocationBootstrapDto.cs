/*
 * Immutable record with its own Id and an EmployeeId reference, plus active flag, revision and UTC
 * created and updated times.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;
public sealed record EmployeeLocationBootstrapDto(
    Guid Id,
    Guid EmployeeId,
    bool IsActive,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc
);
