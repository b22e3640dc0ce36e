/*
 * Drives one task row of a day's checklist: it holds a snapshot of the task state for a work date
 * and tracks local completion, the metric answer draft and the timing status. Plain tasks are
 * toggled through the checklist service. Number and text metric tasks are completed by saving an
 * answer. Daily-rules tasks route their checkbox to a navigation command instead. Every successful
 * save updates IsCompleted locally first and then invokes the owner's state-changed callback. The
 * owner also receives draft text as it is typed, and null once the answer is saved.
 */
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Presentation;
using ZALDEREL.Checklist.App.Services;
using System.Globalization;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;
using System.Windows.Input;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class TaskItemViewModel : ObservableObject
{
    private readonly ITodayChecklistService _service;
    private readonly DateOnly _workDate;
    /// <summary>
    /// Invoked after each successful completion or metric save, always after the local IsCompleted
    /// update.
    /// </summary>
    private readonly Action _stateChanged;
    private readonly ITimedTaskStateService _timedTaskStateService;
    private readonly TodayTaskState _state;
    private readonly TaskNotePresentation _note;
    private readonly ITaskNoteDialogService _noteDialogService;
    /// <summary>
    /// When false, every editing path is disabled: direct toggle, checkbox, metric input and the
    /// metric save button.
    /// </summary>
    private readonly bool _allowMutation;
    private readonly AsyncRelayCommand _toggleCommand;
    /// <summary>
    /// Non-null only for a daily-rules task constructed with a navigation command; it then replaces
    /// the direct toggle as ToggleCommand.
    /// </summary>
    private readonly RelayCommand? _rulesCompletionIntentCommand;
    private readonly Action<string?>? _metricDraftChanged;
    /// <summary>
    /// Returning false blocks a metric save; a null delegate means no check is made.
    /// </summary>
    private readonly Func<bool>? _metricContextIsCurrent;
    private bool _isCompleted;
    /// <summary>
    /// Becomes true once a one-time task is completed and is never reset here, so its checkbox
    /// stays locked.
    /// </summary>
    private bool _isClosedOneTime;
    private bool _isSavingMetric;
    private bool _isReminderTarget;
    private string? _errorMessage;
    private TimedTaskState _timingState = TimedTaskState.NotTimed;
    /// <summary>
    /// Differs from _savedAnswerText while an unsaved draft exists; HasUnsavedMetricInput compares
    /// the two exactly.
    /// </summary>
    private string _answerText;
    private string _savedAnswerText;

    public TaskItemViewModel(TodayTaskState state, DateOnly workDate,
        ITodayChecklistService service,
        ITimedTaskStateService timedTaskStateService,
        Action stateChanged,
        ICommand? dailyRulesNavigationCommand,
        ITaskNoteDialogService noteDialogService,
        bool allowMutation = true,
        string? metricDraft = null,
        Action<string?>? metricDraftChanged = null,
        Func<bool>? metricContextIsCurrent = null,
        Action<Guid>? showMetricInput = null)
    {
        Id = state.Id;
        Name = state.Name;
        _state = state;
        // A task without a one-time date uses the work date for its note.
        _note = TaskNotePresentation.Create(state.Name, state.Description,
            state.OneTimeDate ?? workDate, state.ScheduledTime);
        _noteDialogService = noteDialogService;
        ScheduledTimeDisplay = state.ScheduledTime?.ToString("HH:mm") ?? string.Empty;
        _isCompleted = state.IsCompleted;
        _isClosedOneTime = state.ScheduleType == TaskScheduleType.OneTime && state.IsCompleted;
        _workDate = workDate;
        _service = service;
        _timedTaskStateService = timedTaskStateService;
        _stateChanged = stateChanged;
        _allowMutation = allowMutation;
        // A number answer is formatted with its unit in the ru-RU culture. A number task with no
        // answer gets an empty string. Any other type uses its text answer, or an empty string if
        // there is none.
        _savedAnswerText = state.ExecutionType == TaskExecutionType.Number && state.NumberAnswer.HasValue
            ? MetricNumberPolicy.FormatAnswer(state.NumberAnswer.Value, state.MetricUnit,
                CultureInfo.GetCultureInfo("ru-RU"))
            : state.ExecutionType == TaskExecutionType.Number ? string.Empty : state.TextAnswer ?? string.Empty;
        // A passed draft is used only for incomplete tasks; a completed task always shows its
        // saved answer, even if a draft is passed.
        _answerText = state.IsCompleted ? _savedAnswerText : metricDraft ?? _savedAnswerText;
        _metricDraftChanged = metricDraftChanged;
        _metricContextIsCurrent = metricContextIsCurrent;
        SaveMetricCommand = new AsyncRelayCommand(SaveMetricAsync, () => IsMetricInputEnabled);
        ShowMetricInputCommand = new RelayCommand(() => showMetricInput?.Invoke(Id));
        IsDailyRulesTask = DailyRulesTask.IsRequiredRulesTask(state);
        // For a daily-rules task without a navigation command, ToggleCommand falls back to this
        // command. Its CanToggleDirectly guard is false for rules tasks, so the checkbox stays
        // disabled.
        _toggleCommand = new AsyncRelayCommand(SaveCompletionAsync, () => CanToggleDirectly);
        if (IsDailyRulesTask && dailyRulesNavigationCommand is not null)
        {
            _rulesCompletionIntentCommand = new RelayCommand(
                () => OpenRulesForCompletion(dailyRulesNavigationCommand),
                () => CanUseCheckbox && dailyRulesNavigationCommand.CanExecute(null));
        }

        ICommand? completionCommand = _rulesCompletionIntentCommand;
        ToggleCommand = completionCommand ?? _toggleCommand;
        OpenDetailsCommand = IsDailyRulesTask ? dailyRulesNavigationCommand : null;
        ShowNoteCommand = new RelayCommand(ShowNote, () => HasDescription);
        // Runs last because it reads IsCompleted and _state, which must already be assigned.
        RefreshTimingState();
    }

    public Guid Id { get; }
    public string Name { get; }
    public string ScheduledTimeDisplay { get; }
    public ICommand ToggleCommand { get; }
    public ICommand? OpenDetailsCommand { get; }
    public ICommand ShowNoteCommand { get; }
    public ICommand SaveMetricCommand { get; }
    public ICommand ShowMetricInputCommand { get; }
    public bool IsMetric => _state.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text;
    public bool IsNumberMetric => _state.ExecutionType == TaskExecutionType.Number;
    public bool IsTextMetric => _state.ExecutionType == TaskExecutionType.Text;
    /// <summary>
    /// Input is closed while a save is running, so the answer cannot change during the service
    /// call.
    /// </summary>
    public bool IsMetricInputEnabled => IsMetric && _allowMutation && !IsCompleted && !_isSavingMetric;
    public bool ShowMetricSave => IsMetric && _allowMutation;
    public bool IsMetricReadOnly => !IsMetricInputEnabled;
    public bool IsSavingMetric => _isSavingMetric;
    public bool HasUnsavedMetricInput => IsMetric && !IsCompleted && AnswerText != _savedAnswerText;
    public string MetricUnit => _state.MetricUnit ?? string.Empty;
    public string MetricEntryText => IsCompleted ? "Показатель сохранён" : "Заполнить показатель";
    public string MetricRequirementText => _state.AnswerRequired ? "Обязательный ответ" : "Можно выполнить без ответа";
    /// <summary>
    /// Null parts are filtered before joining. For example, a whole-number metric with only a
    /// minimum of 0 yields the integer hint and the minimum, with no maximum part.
    /// </summary>
    public string MetricInputHint => IsNumberMetric
        ? string.Join(" · ", new[]
        {
            MetricNumberPolicy.AllowsFraction(_state.MetricUnit, _state.NumberAllowsFraction) ? "Целое или дробное число" : "Только целое число",
            _state.NumberMinimum is null ? null : "от " + _state.NumberMinimum.Value.ToString(CultureInfo.GetCultureInfo("ru-RU")),
            _state.NumberMaximum is null ? null : "до " + _state.NumberMaximum.Value.ToString(CultureInfo.GetCultureInfo("ru-RU"))
        }.Where(x => x is not null))
        : $"Не более {_state.TextMaxLength} символов";
    /// <summary>
    /// Completion takes precedence, then an unsaved draft, then the waiting state.
    /// </summary>
    public string MetricStatusText => IsCompleted ? "Сохранено · задача выполнена" : HasUnsavedMetricInput ? "Черновик · ещё не сохранён" : "Ожидает ответа";
    public string AnswerText
    {
        get => _answerText;
        set
        {
            // Writes are dropped while input is disabled or when the value is unchanged. In either
            // case the draft callback and the dependent notifications do not run.
            if (!IsMetricInputEnabled || !SetProperty(ref _answerText, value)) return;
            _metricDraftChanged?.Invoke(value);
            ErrorMessage = null;
            OnPropertyChanged(nameof(HasUnsavedMetricInput));
            OnPropertyChanged(nameof(MetricStatusText));
        }
    }
    public string DescriptionPreview => _note.PreviewText;
    public bool HasDescription => _note.HasDescription;
    public bool HasLongDescription => _note.IsLong;
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }
    public bool IsDailyRulesTask { get; }
    /// <summary>
    /// Daily-rules tasks never toggle directly; their checkbox goes through the rules intent
    /// command.
    /// </summary>
    public bool CanToggleDirectly => _allowMutation && !IsMetric && !IsDailyRulesTask && !_isClosedOneTime;
    /// <summary>
    /// A rules task can be ticked but not unticked, because the checkbox closes once it is
    /// completed. Other tasks can be unticked unless they are a closed one-time task.
    /// </summary>
    public bool CanUseCheckbox => _allowMutation && !IsMetric && !_isClosedOneTime && (!IsDailyRulesTask || !IsCompleted);
    public bool HasScheduledTime => _state.ScheduledTime.HasValue;
    public bool ShowTimingHeader => HasScheduledTime || ShowTimingStatus;
    public bool ShowTimingStatus => _timingState.Status is
        TimedTaskStatus.DueSoon or TimedTaskStatus.Due or TimedTaskStatus.Overdue;
    public bool IsDueSoon => _timingState.Status == TimedTaskStatus.DueSoon;
    public bool IsDue => _timingState.Status == TimedTaskStatus.Due;
    public bool IsOverdue => _timingState.Status == TimedTaskStatus.Overdue;
    public string TimingStatusText => _timingState.Status switch
    {
        TimedTaskStatus.DueSoon => "Скоро",
        TimedTaskStatus.Due => "Пора выполнить",
        TimedTaskStatus.Overdue => OverduePresentation.Format(_timingState.MinutesOverdue),
        _ => string.Empty
    };
    public bool IsReminderTarget
    {
        get => _isReminderTarget;
        set => SetProperty(ref _isReminderTarget, value);
    }

    /// <summary>
    /// Can be set from outside. A real change recomputes timing and re-raises every property and
    /// command guard that depends on completion.
    /// </summary>
    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (SetProperty(ref _isCompleted, value))
            {
                RefreshTimingState();
                OnPropertyChanged(nameof(CanUseCheckbox));
                OnPropertyChanged(nameof(IsMetricInputEnabled));
                OnPropertyChanged(nameof(IsMetricReadOnly));
                OnPropertyChanged(nameof(MetricStatusText));
                OnPropertyChanged(nameof(MetricEntryText));
                OnPropertyChanged(nameof(HasUnsavedMetricInput));
                ((AsyncRelayCommand)SaveMetricCommand).RaiseCanExecuteChanged();
                _rulesCompletionIntentCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Sends the timing service a copy of the snapshot carrying the current IsCompleted, because
    /// _state keeps the completion value from construction. It is public, and is also called from
    /// the constructor and the IsCompleted setter.
    /// </summary>
    public void RefreshTimingState()
    {
        _timingState = _timedTaskStateService.GetState(_state with
        {
            IsCompleted = IsCompleted
        }, _workDate);
        OnPropertyChanged(nameof(ShowTimingStatus));
        OnPropertyChanged(nameof(ShowTimingHeader));
        OnPropertyChanged(nameof(IsDueSoon));
        OnPropertyChanged(nameof(IsDue));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(TimingStatusText));
    }

    /// <summary>
    /// The trace is disposed when the method exits, on both success and failure.
    /// </summary>
    private async Task SaveCompletionAsync()
    {
        using var trace = TaskCompletionTrace.Begin(Id);
        TodayRefreshDiagnostics.CompletionStarted();
        ErrorMessage = null;
        // Requests the inverse of the current value; local state changes only after the service
        // call succeeds.
        bool requestedValue = !IsCompleted;
        try
        {
            await _service.SetCheckboxCompletionAsync(Id, _workDate, requestedValue);
            TaskCompletionTrace.Mark(CompletionStage.State, CompletionStep.Started);
            IsCompleted = requestedValue;
            // Completing a one-time task locks the checkbox, so the direct command's guard is
            // re-evaluated here.
            if (_state.ScheduleType == TaskScheduleType.OneTime && requestedValue)
            {
                _isClosedOneTime = true;
                OnPropertyChanged(nameof(CanToggleDirectly));
                OnPropertyChanged(nameof(CanUseCheckbox));
                _toggleCommand.RaiseCanExecuteChanged();
            }
            _stateChanged();
            TaskCompletionTrace.Mark(CompletionStage.State, CompletionStep.Completed);
        }
        catch (ChecklistValidationException ex)
        {
            ErrorMessage = ex.Message;
            // Re-raising IsCompleted makes a bound checkbox that flipped on click read back the
            // unchanged value.
            OnPropertyChanged(nameof(IsCompleted));
        }
        catch (Exception ex)
        {
            SafeClientDiagnostics.Capture(ex, "TaskItemViewModel.SaveCompletionAsync");
            OnPropertyChanged(nameof(IsCompleted));
            ErrorMessage = "Не удалось сохранить выполнение. Повторите после обновления данных.";
            // After the error text is set, the exception is rethrown to the command that called
            // this method.
            throw;
        }
    }

    private async Task SaveMetricAsync()
    {
        ErrorMessage = null;
        // Returns before the saving flag is set, so input stays enabled and the draft is
        // untouched.
        if (_metricContextIsCurrent?.Invoke() == false)
        {
            ErrorMessage = "Точка или сотрудник изменились. Обновите список задач перед сохранением.";
            return;
        }
        _isSavingMetric = true;
        OnPropertyChanged(nameof(IsMetricInputEnabled));
        OnPropertyChanged(nameof(IsMetricReadOnly));
        try
        {
            // The service validates the answer. An invalid result returns with IsCompleted still
            // false, the draft still kept, and the finally block re-enabling input.
            MetricAnswerSaveResult result = await _service.SaveMetricAnswerAsync(Id, _workDate, AnswerText);
            if (!result.IsValid)
            {
                ErrorMessage = result.ErrorMessage ?? "Проверьте ответ перед сохранением.";
                return;
            }
            // For person-unit numbers, the answer is re-parsed accepting a comma or a dot and then
            // reformatted. For example, "3,0" becomes "3.0", which parses to 3.0m and is formatted
            // with its unit.
            if (IsNumberMetric && MetricNumberPolicy.IsPersonUnit(_state.MetricUnit) &&
                decimal.TryParse(AnswerText.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out decimal integerValue))
            {
                // Writes the field directly because the AnswerText setter ignores writes while
                // _isSavingMetric is true.
                _answerText = MetricNumberPolicy.FormatAnswer(integerValue, _state.MetricUnit, CultureInfo.GetCultureInfo("ru-RU"));
                OnPropertyChanged(nameof(AnswerText));
            }
            // Saving the normalized text makes HasUnsavedMetricInput false.
            _savedAnswerText = AnswerText;
            // Null tells the owner that the stored draft is no longer needed.
            _metricDraftChanged?.Invoke(null);
            IsCompleted = true;
            _stateChanged();
        }
        catch (ChecklistValidationException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex)
        {
            SafeClientDiagnostics.Capture(ex, "TaskItemViewModel.SaveMetricAsync");
            ErrorMessage = "Не удалось сохранить ответ. Черновик сохранён; обновите данные и повторите попытку.";
        }
        finally
        {
            // Runs on every path after the flag is set, including the early invalid-result return.
            _isSavingMetric = false;
            OnPropertyChanged(nameof(IsMetricInputEnabled));
            OnPropertyChanged(nameof(IsMetricReadOnly));
            ((AsyncRelayCommand)SaveMetricCommand).RaiseCanExecuteChanged();
        }
    }

    private void OpenRulesForCompletion(ICommand navigationCommand)
    {
        // The checkbox may have toggled itself on click; re-raising restores the real value, since
        // completion happens only after navigation.
        OnPropertyChanged(nameof(IsCompleted));
        if (!CanUseCheckbox || !navigationCommand.CanExecute(null)) return;

        navigationCommand.Execute(null);
    }

    private void ShowNote()
    {
        // ShowNoteCommand runs this only when the note has a description.
        _noteDialogService.Show(_note);
    }
}
