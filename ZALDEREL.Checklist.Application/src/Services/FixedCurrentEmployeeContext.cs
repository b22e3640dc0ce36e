/*
 * Supplies an employee id fixed at construction. With no argument the id stays null.
 */
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class FixedCurrentEmployeeContext : ICurrentEmployeeContext
{
    public FixedCurrentEmployeeContext(Guid? employeeId = null)
    {
        EmployeeId = employeeId;
    }

    public Guid? EmployeeId { get; }
}
