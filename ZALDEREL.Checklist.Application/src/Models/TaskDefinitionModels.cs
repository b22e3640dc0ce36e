/*
 * Filters for listing task definitions. In both enums All is the first member, so it is the zero
 * default.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

public enum TaskDefinitionActivityFilter
{
    All,
    Active,
    Inactive
}

public enum TaskDefinitionScheduleFilter
{
    All,
    Regular,
    OneTime,
    Daily,
    Weekly,
    Monthly,
    Timed
}
