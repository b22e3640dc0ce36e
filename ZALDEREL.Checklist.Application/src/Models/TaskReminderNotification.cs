/*
 * Carries one reminder's task, day, scheduled time and count, plus an optional description.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record TaskReminderNotification(
    Guid TaskDefinitionId,
    DateOnly WorkDate,
    string TaskName,
    TimeOnly ScheduledTime,
    int ReminderNumber,
    string? Description = null);
