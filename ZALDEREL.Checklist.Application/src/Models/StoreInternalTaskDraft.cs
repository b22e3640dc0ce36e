/*
 * Holds a store task's name, optional description, work date and optional time.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreInternalTaskDraft(
    string Name,
    string? Description,
    DateOnly WorkDate,
    TimeOnly? ScheduledTime);
