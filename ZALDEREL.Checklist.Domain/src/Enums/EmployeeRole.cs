/*
 * Employee roles numbered from 1, so the default 0 matches no named role.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum EmployeeRole
{
    Owner = 1,
    Administrator = 2,
    Employee = 3,
    EventHost = 4
}
