/*
 * Employee belongs to an organization and has a display name, a role and an active flag.
 * EmployeeStoreLocation links one employee to one store under an organization id. Its active flag
 * starts true, while Employee's starts false.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class Employee
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public EmployeeRole Role { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class EmployeeStoreLocation
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EmployeeId { get; set; }
    public Guid StoreLocationId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
