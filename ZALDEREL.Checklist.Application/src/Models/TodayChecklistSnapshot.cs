/*
 * Pairs one work date with the task states for that day.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record TodayChecklistSnapshot(
    DateOnly WorkDate,
    IReadOnlyList<TodayTaskState> Tasks);
