/*
 * Binds one checklist task that records a temperature and a humidity reading, keeping the typed
 * text, the last saved text and the completion flag for a form. Values start from the task state,
 * formatted with the ru-RU culture. Saving goes through the checklist service, and the returned
 * values replace the text before the task is marked completed and the owner's callback runs.
 * Timing flags come from the timed-task service whenever completion changes or RefreshTimingState
 * is called from outside, and the note dialog shows the task description.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class TemperatureHumidityTaskViewModel : ObservableObject
{
    private readonly ITodayChecklistService _service;
    private readonly DateOnly _workDate;
    private readonly Action _stateChanged;
    private readonly ITimedTaskStateService _timedTaskStateService;
    private readonly TodayTaskState _state;
    private readonly Presentation.TaskNotePresentation _note;
    private readonly ITaskNoteDialogService _noteDialogService;

    private string _temperatureText;
    private string _humidityText;
    /// <summary>
    /// Baseline text from construction or the last successful save, compared against the current
    /// text by HasUnsavedInput.
    /// </summary>
    private string _savedTemperatureText;
    private string _savedHumidityText;
    private bool _isCompleted;
    private readonly bool _allowMutation;
    private readonly Domain.Enums.TaskDayBlock _dayBlock;
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Stays NotTimed only until the constructor calls RefreshTimingState.
    /// </summary>
    private TimedTaskState _timingState = TimedTaskState.NotTimed;


    public TemperatureHumidityTaskViewModel(
        TodayTaskState state,
        DateOnly workDate,
        ITodayChecklistService service,
        ITimedTaskStateService timedTaskStateService,
        Action stateChanged,
        ITaskNoteDialogService noteDialogService,
        bool allowMutation = true)
    {
        Id = state.Id;
        Title = state.Name;
        _state = state;
        // One-time tasks use their own date for the note; recurring ones fall back to the work
        // date.
        _note = Presentation.TaskNotePresentation.Create(state.Name, state.Description, state.OneTimeDate ?? workDate, state.ScheduledTime);
        _noteDialogService = noteDialogService;
        _dayBlock = state.DayBlock;
        ScheduledTimeDisplay = state.ScheduledTime?.ToString("HH:mm") ?? string.Empty;
        _temperatureText = FormatValue(state.TemperatureC);
        _humidityText = FormatValue(state.HumidityPercent);
        _savedTemperatureText = _temperatureText;
        _savedHumidityText = _humidityText;
        _isCompleted = state.IsCompleted;
        _workDate = workDate;
        _service = service;
        _timedTaskStateService = timedTaskStateService;
        _stateChanged = stateChanged;
        _allowMutation = allowMutation;
        // The save command is enabled only while mutation is allowed and the task is not
        // completed; the IsCompleted setter re-raises CanExecuteChanged so the button follows
        // completion.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => _allowMutation && !IsCompleted);
        ShowNoteCommand = new RelayCommand(ShowNote, () => HasDescription);
        // Runs last because it needs the timing service and the completion flag assigned above.
        RefreshTimingState();
    }

    public Guid Id { get; }

    public string Title { get; }

    public string ScheduledTimeDisplay { get; }

    public ICommand SaveCommand { get; }

    public ICommand ShowNoteCommand { get; }

    public string DescriptionPreview => _note.PreviewText;

    public bool HasDescription => _note.HasDescription;

    public bool HasLongDescription => _note.IsLong;

    public bool IsInputEnabled => _allowMutation && !IsCompleted;

    /// <summary>
    /// Compares text, not numbers, so "21,50" against a saved "21,5" counts as unsaved.
    /// </summary>
    public bool HasUnsavedInput => TemperatureText != _savedTemperatureText || HumidityText != _savedHumidityText;

    public string TemperatureText
    {
        get => _temperatureText;
        set
        {
            // Once completed, edits coming from the binding are dropped without any notification.
            if (!IsCompleted)
            {
                SetProperty(ref _temperatureText, value);
            }
        }
    }

    public string HumidityText
    {
        get => _humidityText;
        set
        {
            if (!IsCompleted)
            {
                SetProperty(ref _humidityText, value);
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        private set
        {
            // SetProperty returns true only on an actual change, so the dependent notifications
            // and timing refresh happen once per transition.
            if (SetProperty(ref _isCompleted, value))
            {
                RefreshTimingState();
                OnPropertyChanged(nameof(IsInputEnabled));
                OnPropertyChanged(nameof(ShowCompletionStatus));
                OnPropertyChanged(nameof(CompletionStatusText));
                ((AsyncRelayCommand)SaveCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool ShowCompletionStatus => IsCompleted;

    /// <summary>
    /// Morning and Closing blocks get their own label; any other block gets the generic one.
    /// </summary>
    public string CompletionStatusText => _dayBlock switch
    {
        Domain.Enums.TaskDayBlock.Morning => "Утренний замер выполнен",
        Domain.Enums.TaskDayBlock.Closing => "Вечерний замер выполнен",
        _ => "Замер выполнен"
    };

    public bool HasScheduledTime => _state.ScheduledTime.HasValue;

    public bool ShowTimingHeader => HasScheduledTime || ShowTimingStatus;

    /// <summary>
    /// The status badge appears only for DueSoon, Due and Overdue; other statuses leave only the
    /// scheduled time in the header.
    /// </summary>
    public bool ShowTimingStatus =>
        _timingState.Status is TimedTaskStatus.DueSoon or TimedTaskStatus.Due or TimedTaskStatus.Overdue;

    public bool IsDueSoon => _timingState.Status == TimedTaskStatus.DueSoon;

    public bool IsDue => _timingState.Status == TimedTaskStatus.Due;

    public bool IsOverdue => _timingState.Status == TimedTaskStatus.Overdue;

    public string TimingStatusText => _timingState.Status switch
    {
        TimedTaskStatus.DueSoon => "Скоро",
        TimedTaskStatus.Due => "Пора выполнить",
        TimedTaskStatus.Overdue => Presentation.OverduePresentation.Format(_timingState.MinutesOverdue),
        _ => string.Empty
    };

    private bool _isReminderTarget;

    public bool IsReminderTarget
    {
        get => _isReminderTarget;
        set => SetProperty(ref _isReminderTarget, value);
    }

    public void RefreshTimingState()
    {
        // _state is the snapshot taken at construction, so a copy with the current completion flag
        // is passed to the timing service instead.
        _timingState = _timedTaskStateService.GetState(_state with { IsCompleted = IsCompleted }, _workDate);
        OnPropertyChanged(nameof(ShowTimingStatus));
        OnPropertyChanged(nameof(ShowTimingHeader));
        OnPropertyChanged(nameof(IsDueSoon));
        OnPropertyChanged(nameof(IsDue));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(TimingStatusText));
    }

    private async Task SaveAsync()
    {
        // Clears the message from any earlier failed attempt before retrying.
        ErrorMessage = string.Empty;
        try
        {
            TemperatureHumiditySaveResult result = await _service.SaveTemperatureHumidityAsync(
                Id,
                _workDate,
                TemperatureText,
                HumidityText);
            // Backing fields are written directly and notified explicitly, so the text the service
            // accepted replaces the user's raw input; for example 21.5 comes back as "21,5".
            _temperatureText = FormatValue(result.TemperatureC);
            _humidityText = FormatValue(result.HumidityPercent);
            OnPropertyChanged(nameof(TemperatureText));
            OnPropertyChanged(nameof(HumidityText));
            // The baseline is set before IsCompleted so HasUnsavedInput reads false once the
            // completion notifications fire.
            _savedTemperatureText = TemperatureText;
            _savedHumidityText = HumidityText;
            // Completing refreshes timing and disables input and saving; only then is the owner
            // notified through the callback.
            IsCompleted = true;
            _stateChanged();
        }
        catch (ChecklistValidationException exception)
        {
            // Validation messages are shown as they are; any other failure becomes the generic
            // retry message below.
            ErrorMessage = exception.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Не удалось сохранить показатели. Повторите попытку.";
        }
    }

    private static string FormatValue(decimal? value)
    {
        // Up to two decimals with trailing zeros dropped and a comma separator: 21.50 gives
        // "21,5", 45 gives "45", 12.3456 gives "12,35", and null gives an empty string.
        return value?.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) ?? string.Empty;
    }

    private void ShowNote()
    {
        _noteDialogService.Show(_note);
    }
}
