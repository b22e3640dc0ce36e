/*
 * Collects a name, description, work date, optional scheduled time and a privacy confirmation for
 * a new store-internal task, then creates it through the task service. CanSave repeats the save
 * rules so bindings can enable the button, and each setter for an input that feeds those rules
 * raises it. SaveAsync checks the date and time again, builds a draft and closes with true on
 * success; on failure it leaves the editor open with a message. The date passed to the constructor
 * is both the initial selection and the earliest date allowed.
 */
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Controls;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>Editor for new store-internal tasks.</summary>
public sealed class StoreInternalTaskEditorViewModel : ObservableObject
{
    private readonly IStoreInternalTaskService _service;
    private readonly DateOnly _minimumWorkDate;
    private DateTime? _workDate;
    private bool _privacyWarningConfirmed;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _scheduledTimeText = "__:__";
    private string _errorMessage = string.Empty;

    public StoreInternalTaskEditorViewModel(IStoreInternalTaskService service, DateOnly defaultWorkDate)
    {
        _service = service;
        _minimumWorkDate = defaultWorkDate;
        // The picker works with DateTime, so the date becomes midnight on that day.
        _workDate = defaultWorkDate.ToDateTime(TimeOnly.MinValue);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(false));
    }

    public event Action<bool>? CloseRequested;
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public DateTime MinimumWorkDate => _minimumWorkDate.ToDateTime(TimeOnly.MinValue);

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public string Description
    {
        get => _description;
        // Description does not affect CanSave, so its setter raises nothing else.
        set => SetProperty(ref _description, value);
    }

    public DateTime? WorkDate
    {
        get => _workDate;
        set
        {
            if (SetProperty(ref _workDate, value))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public string ScheduledTimeText
    {
        get => _scheduledTimeText;
        set
        {
            if (SetProperty(ref _scheduledTimeText, value))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public bool PrivacyWarningConfirmed
    {
        get => _privacyWarningConfirmed;
        set
        {
            if (SetProperty(ref _privacyWarningConfirmed, value))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// Only the date part is compared, so any time on the minimum day passes. The time text is
    /// valid when TimeInputMask.TryParseOptional accepts it.
    /// </summary>
    public bool CanSave =>
        PrivacyWarningConfirmed
        && !string.IsNullOrWhiteSpace(Name)
        && WorkDate.HasValue
        && DateOnly.FromDateTime(WorkDate.Value) >= _minimumWorkDate
        && TimeInputMask.TryParseOptional(ScheduledTimeText, out _);

    /// <summary>
    /// Name and PrivacyWarningConfirmed are not checked here; they go to the service as they are.
    /// </summary>
    private async Task SaveAsync()
    {
        ErrorMessage = string.Empty;
        try
        {
            if (WorkDate is null)
            {
                // Validation failures are thrown and caught below, so each one ends in the same
                // error path.
                throw new ChecklistValidationException("Выберите дату выполнения.");
            }

            if (DateOnly.FromDateTime(WorkDate.Value) < _minimumWorkDate)
            {
                throw new ChecklistValidationException("Нельзя создать задачу на уже прошедшую дату.");
            }

            // The parsed time, which may be empty, is the value placed in the draft.
            if (!TimeInputMask.TryParseOptional(ScheduledTimeText, out var scheduledTime))
            {
                throw new ChecklistValidationException("Время должно быть указано в формате HH:mm.");
            }

            // The privacy confirmation is passed alongside the draft rather than inside it.
            await _service.CreateAsync(
                new StoreInternalTaskDraft(Name, Description, DateOnly.FromDateTime(WorkDate.Value), scheduledTime),
                PrivacyWarningConfirmed);
            CloseRequested?.Invoke(true);
        }
        catch (ChecklistValidationException exception)
        {
            // Messages from the checks above and from the service are shown directly, and the
            // editor stays open.
            ErrorMessage = exception.Message;
        }
        catch (Exception)
        {
            // Any other failure shows a fixed retry message, and the exception details are not
            // kept.
            ErrorMessage = "Не удалось сохранить задачу. Повторите попытку.";
        }
    }
}
