/*
 * Passes reminder navigation to the main view model: a refresh reloads its Today list for the
 * date, and opening a task first brings the main window forward.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Services;

public sealed class ReminderChecklistNavigator : IReminderChecklistNavigator
{
    private readonly MainWindowViewModel _mainViewModel;

    public ReminderChecklistNavigator(MainWindowViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    public Task RefreshTodayAsync(DateOnly workDate) => _mainViewModel.Today.LoadAsync(workDate);

    /// <summary>
    /// Brings the main window back from the tray or the taskbar before showing the task.
    /// </summary>
    public async Task OpenTaskAsync(DateOnly workDate, Guid taskDefinitionId)
    {
        // With no main window, the task is still shown in the view model.
        if (System.Windows.Application.Current?.MainWindow is { } window)
        {
            window.Show();
            // Show alone leaves a minimized window minimized.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }

        await _mainViewModel.ShowTodayTaskAsync(workDate, taskDefinitionId);
    }
}
