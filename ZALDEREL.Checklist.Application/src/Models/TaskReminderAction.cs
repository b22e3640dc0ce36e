/*
 * Choices a user can take on a task reminder.
 */
namespace ZALDEREL.Checklist.Application.Models;

public enum TaskReminderAction
{
    OpenChecklist,
    SnoozeTenMinutes,
    Close
}
