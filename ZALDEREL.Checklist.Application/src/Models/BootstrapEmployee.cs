/*
 * Immutable record of an employee's name, role, active flag, revision and UTC timestamps; equality
 * compares every field by value.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record BootstrapEmployee(
    Guid Id,
    string DisplayName,
    EmployeeRole Role,
    bool IsActive,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
