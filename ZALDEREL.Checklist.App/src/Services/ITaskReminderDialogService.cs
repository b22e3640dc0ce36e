/*
 * Reminder dialog contract: Show displays a notification and reports the chosen action through a
 * callback, Close takes a task definition id, and CloseActive takes none.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public interface ITaskReminderDialogService
{
    void Show(
        TaskReminderNotification notification,
        Action<TaskReminderAction> actionSelected);

    void Close(Guid taskDefinitionId);

    void CloseActive();
}
