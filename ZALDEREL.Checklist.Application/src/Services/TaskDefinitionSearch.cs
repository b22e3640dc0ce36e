/*
 * Filters task definitions in memory by activity, schedule kind and a free-text query, returning a
 * new list. The query is split into whitespace-separated terms. An item matches only if every term
 * occurs in its name or its description, compared under Russian culture. A null criteria object
 * means no activity or schedule filtering and no query.
 */
using System.Globalization;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

public static class TaskDefinitionSearch
{
    /// <summary>
    /// Ignores case and nonspacing marks, so for instance "ё" in a name matches "е" in a term.
    /// </summary>
    private const CompareOptions TextComparison =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    private static readonly CompareInfo RussianComparison =
        CultureInfo.GetCultureInfo("ru-RU").CompareInfo;

    public static IReadOnlyList<TaskDefinitionDetails> Filter(
        IEnumerable<TaskDefinitionDetails> source,
        TaskDefinitionSearchCriteria? criteria)
    {
        ArgumentNullException.ThrowIfNull(source);

        TaskDefinitionSearchCriteria safeCriteria =
            criteria ?? new TaskDefinitionSearchCriteria(
                null,
                TaskDefinitionActivityFilter.All,
                TaskDefinitionScheduleFilter.All);
        // An empty term array makes the All check true, so a blank query keeps every item that
        // passes the other two filters.
        string[] terms = SplitTerms(safeCriteria.Query);

        return source
            .Where(item => MatchesActivity(item, safeCriteria.Activity) &&
                MatchesSchedule(item, safeCriteria.Schedule) &&
                terms.All(term => Contains(item.Name, term) ||
                    Contains(item.Description, term)))
            .ToList();
    }

    private static string[] SplitTerms(string? query)
    {
        // An empty separator array splits on any whitespace. For example, "  пол  склад " gives
        // the two terms "пол" and "склад".
        return string.IsNullOrWhiteSpace(query)
            ? Array.Empty<string>()
            : query.Split(
                Array.Empty<char>(),
                StringSplitOptions.TrimEntries |
                    StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool Contains(string? value, string term)
    {
        // A null or empty field never matches, but the term may still match the item's other
        // field.
        return !string.IsNullOrEmpty(value) &&
            RussianComparison.IndexOf(value, term, TextComparison) >= 0;
    }

    private static bool MatchesActivity(
        TaskDefinitionDetails item,
        TaskDefinitionActivityFilter filter)
    {
        // An enum value not listed falls to false and excludes every item rather than throwing.
        return filter switch
        {
            TaskDefinitionActivityFilter.All => true,
            TaskDefinitionActivityFilter.Active => item.IsActive,
            TaskDefinitionActivityFilter.Inactive => !item.IsActive,
            _ => false
        };
    }

    private static bool MatchesSchedule(
        TaskDefinitionDetails item,
        TaskDefinitionScheduleFilter filter)
    {
        // Regular means anything not one-time, so it overlaps Daily, Weekly and Monthly. Timed
        // checks only that a scheduled time is set, whatever the schedule type.
        return filter switch
        {
            TaskDefinitionScheduleFilter.All => true,
            TaskDefinitionScheduleFilter.Regular =>
                item.ScheduleType != TaskScheduleType.OneTime,

            TaskDefinitionScheduleFilter.OneTime =>
                item.ScheduleType == TaskScheduleType.OneTime,

            TaskDefinitionScheduleFilter.Daily =>
                item.ScheduleType == TaskScheduleType.Daily,

            TaskDefinitionScheduleFilter.Weekly =>
                item.ScheduleType == TaskScheduleType.Weekly,

            TaskDefinitionScheduleFilter.Monthly =>
                item.ScheduleType == TaskScheduleType.Monthly,

            TaskDefinitionScheduleFilter.Timed =>
                item.ScheduledTime.HasValue,

            _ => false
        };
    }
}
