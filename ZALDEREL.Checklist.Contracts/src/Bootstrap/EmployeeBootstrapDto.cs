/*
 * Immutable employee snapshot holding id, display name, integer role, active flag, revision and
 * UTC created and updated times.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;
public sealed record EmployeeBootstrapDto(
    Guid Id,
    string DisplayName,
    int Role,
    bool IsActive,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc
);
