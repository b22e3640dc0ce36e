/*
 * Holds search filters for task definitions, each defaulting to no filtering.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record TaskDefinitionSearchCriteria(
    string? Query = null,
    TaskDefinitionActivityFilter Activity = TaskDefinitionActivityFilter.All,
    TaskDefinitionScheduleFilter Schedule = TaskDefinitionScheduleFilter.All)
{
    /// <summary>
    /// True only when Query is null or whitespace and both filters equal All.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Query) &&
        Activity == TaskDefinitionActivityFilter.All &&
        Schedule == TaskDefinitionScheduleFilter.All;
}
