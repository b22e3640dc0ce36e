using System.ComponentModel;
using System.Windows;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Views;

/// <summary>
/// Modeless reminder. Each way of closing it reports one action; closing with the title bar
/// counts as Close.
/// </summary>
public partial class TaskReminderWindow : Window
{
    private bool _isClosedSilently;

    public TaskReminderWindow(TaskReminderNotification notification)
    {
        InitializeComponent();
        DataContext = notification;
        Notification = notification;
    }

    public TaskReminderNotification Notification { get; }

    public event Action<TaskReminderAction>? ActionSelected;

    /// <summary>
    /// Closes without reporting an action, for a reminder the scheduler has already retired.
    /// </summary>
    public void CloseSilently()
    {
        _isClosedSilently = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel && !_isClosedSilently)
            Report(TaskReminderAction.Close);
    }

    private void OpenChecklistButton_Click(object sender, RoutedEventArgs e) => ReportAndClose(TaskReminderAction.OpenChecklist);

    private void SnoozeButton_Click(object sender, RoutedEventArgs e) => ReportAndClose(TaskReminderAction.SnoozeTenMinutes);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => ReportAndClose(TaskReminderAction.Close);

    private void ReportAndClose(TaskReminderAction action)
    {
        Report(action);
        CloseSilently();
    }

    private void Report(TaskReminderAction action)
    {
        // Only the first action counts.
        var handler = ActionSelected;
        ActionSelected = null;
        handler?.Invoke(action);
    }
}
