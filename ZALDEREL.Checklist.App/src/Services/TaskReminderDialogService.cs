/*
 * Shows each reminder as a non-modal window and tracks the open one in _active, so a new reminder
 * or a close by task id acts on it.
 */
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Keeps at most one reminder window open; a new reminder replaces the one shown.
/// </summary>
public sealed class TaskReminderDialogService : ITaskReminderDialogService
{
    private TaskReminderWindow? _active;

    public void Show(TaskReminderNotification notification, Action<TaskReminderAction> actionSelected)
    {
        CloseActive();
        var window = new TaskReminderWindow(notification);
        window.ActionSelected += actionSelected;
        // _active is reset only if it still holds this window, so a replaced window closing later
        // leaves its successor tracked.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_active, window))
                _active = null;
        };
        _active = window;
        window.Show();
        window.Activate();
    }

    public void Close(Guid taskDefinitionId)
    {
        if (_active?.Notification.TaskDefinitionId == taskDefinitionId)
            CloseActive();
    }

    public void CloseActive()
    {
        var window = _active;
        // _active is cleared before the window closes, so its Closed handler finds nothing to
        // reset.
        _active = null;
        window?.CloseSilently();
    }
}
