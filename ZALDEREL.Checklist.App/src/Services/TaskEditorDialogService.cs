/*
 * Opens the task editor as a modal dialog over the main window and asks for confirmation before
 * archiving. For an existing task it first reads the task's details and stops with a warning if
 * none come back. The editor's view model gets the management service, session, delegated mode and
 * owner PIN. It ends the dialog through its CloseRequested event, whose result becomes the value
 * the caller receives.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.Services;

public sealed class TaskEditorDialogService : ITaskEditorDialogService
{
    private readonly ITaskManagementService _service;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    private readonly IOwnerPinService _ownerPin;

    public TaskEditorDialogService(
        ITaskManagementService service,
        IOnlineSessionContext sessionContext,
        IOwnerDelegatedEmployeeModeContext delegatedMode,
        IOwnerPinService ownerPin)
    {
        _service = service;
        _sessionContext = sessionContext;
        _delegatedMode = delegatedMode;
        _ownerPin = ownerPin;
    }

    /// <summary>
    /// True only when the editor saved. A task archived meanwhile is reported and not opened.
    /// </summary>
    public async Task<bool> ShowEditorAsync(Guid? taskDefinitionId)
    {
        // A null id means a new task, so details stay null and the editor opens empty.
        var details = taskDefinitionId is { } id ? await _service.GetByIdAsync(id) : null;
        // Only a requested id that yields no details stops here; a new task passes with null
        // details.
        if (taskDefinitionId is not null && details is null)
        {
            ClientMessageBox.Show("Задача не найдена. Обновите список задач.", "Задачи", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var viewModel = new TaskEditorViewModel(_service, details, _sessionContext, _delegatedMode, _ownerPin);
        var window = new TaskEditorWindow
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current.MainWindow
        };
        // The view model's result is copied into DialogResult, which is what ShowDialog returns to
        // this method.
        viewModel.CloseRequested += result =>
        {
            window.DialogResult = result;
            window.Close();
        };
        // Any result other than true, including a window closed without one, counts as not saved,
        // so the caller does not reload.
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// No is the default button, so pressing Enter keeps the task.
    /// </summary>
    public bool ConfirmArchive(string taskName) =>
        ClientMessageBox.Show(
            $"Архивировать задачу «{taskName}»?\n\nОна исчезнет из списка и из чек-листа. История выполнения сохранится.",
            "Архивация задачи",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No)
        == MessageBoxResult.Yes;
}
