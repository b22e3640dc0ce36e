/*
 * Fills an observable list of task definitions from the management service and gives each item
 * callbacks back to the edit, toggle and archive handlers here. Every action first passes
 * EnsureCanManage, which also sets or clears the page's error message. A successful change then
 * reloads the list and, through the injected delegate, the today page. A failed or cancelled
 * action leaves the list as it was.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>
/// The owner's list of task definitions: add and edit through the editor dialog, switch a task on or
/// off, archive it. Every change reloads the list and today's checklist.
/// </summary>
public sealed class TaskManagementViewModel : ObservableObject
{
    private readonly ITaskManagementService _service;
    private readonly ITaskEditorDialogService _editorDialog;
    private readonly IOnlineSessionContext _sessionContext;
    /// <summary>
    /// Awaited in ReloadAsync after the list itself is reloaded.
    /// </summary>
    private readonly Func<Task> _reloadToday;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    private readonly IOwnerPinService _ownerPin;
    private string _errorMessage = string.Empty;

    public TaskManagementViewModel(
        ITaskManagementService service,
        ITaskEditorDialogService editorDialog,
        IOnlineSessionContext sessionContext,
        Func<Task> reloadToday,
        IOwnerDelegatedEmployeeModeContext delegatedMode,
        IOwnerPinService ownerPin)
    {
        _service = service;
        _editorDialog = editorDialog;
        _sessionContext = sessionContext;
        _reloadToday = reloadToday;
        _delegatedMode = delegatedMode;
        _ownerPin = ownerPin;
        // A null id makes the editor open for a new task.
        AddCommand = new AsyncRelayCommand(() => EditAsync(null));
    }

    public ObservableCollection<TaskDefinitionItemViewModel> Tasks { get; } = [];

    public ICommand AddCommand { get; }

    public bool HasNoTasks => Tasks.Count == 0;

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// As in the task editor: never in delegated employee mode, otherwise AdministrativeAccess
    /// decides. Checked again before every change.
    /// </summary>
    public bool CanManage => !_delegatedMode.IsActive && AdministrativeAccess.IsAllowed(_ownerPin, _sessionContext);

    public async Task LoadAsync()
    {
        ErrorMessage = string.Empty;
        // CanManage is computed, so each load tells the view to read it again and pick up a
        // changed session, PIN or delegated mode.
        OnPropertyChanged(nameof(CanManage));
        var tasks = await _service.GetAllAsync();
        // The same collection instance is cleared and refilled, so the view's binding stays
        // attached.
        Tasks.Clear();
        foreach (var task in tasks)
            Tasks.Add(new TaskDefinitionItemViewModel(task, item => EditAsync(item.Id), ToggleActiveAsync, ArchiveAsync));
        // HasNoTasks is computed from Tasks, so its change is raised by hand after the refill.
        OnPropertyChanged(nameof(HasNoTasks));
    }

    private async Task EditAsync(Guid? taskDefinitionId)
    {
        if (!EnsureCanManage())
            return;

        // Only a saved editor leads to a reload; a cancelled one changes nothing.
        if (await _editorDialog.ShowEditorAsync(taskDefinitionId))
            await ReloadAsync();
    }

    private Task ToggleActiveAsync(TaskDefinitionItemViewModel item) =>
        ChangeAsync(() => _service.SetActiveAsync(item.Id, !item.IsActive));

    private async Task ArchiveAsync(TaskDefinitionItemViewModel item)
    {
        // Access is checked before the confirmation is shown, and ChangeAsync checks it again
        // afterwards.
        if (EnsureCanManage() && _editorDialog.ConfirmArchive(item.Name))
            await ChangeAsync(() => _service.ArchiveAsync(item.Id));
    }

    /// <summary>
    /// Validation and pending-sync messages are shown on the page; other failures propagate to the
    /// command.
    /// </summary>
    private async Task ChangeAsync(Func<Task> change)
    {
        if (!EnsureCanManage())
            return;

        try
        {
            await change();
            // The reload runs only after the change succeeds; on a handled exception the list
            // keeps its previous items.
            await ReloadAsync();
        }
        catch (Exception exception) when (exception is ChecklistValidationException or PendingAdministrativeMutationException)
        {
            ErrorMessage = exception.Message;
        }
    }

    private bool EnsureCanManage()
    {
        // The message is cleared whenever access holds, so an error left from an earlier attempt
        // disappears at the next action.
        ErrorMessage = CanManage ? string.Empty : "Сессия владельца завершена. Войдите снова.";
        return CanManage;
    }

    private async Task ReloadAsync()
    {
        // LoadAsync also clears ErrorMessage, so a successful change leaves no message behind.
        await LoadAsync();
        await _reloadToday();
    }
}
