/*
 * A view model for a dialog that creates or edits one checklist task definition. The constructor
 * fills text and enum fields from the optional details, or keeps the defaults when details is
 * null, and that means a new task. The UI binds to the properties. The execution-type and
 * schedule-type setters raise change notifications for the flag properties that depend on them.
 * SaveAsync checks owner access, then parses and validates the text inputs and builds a
 * TaskDefinitionDraft. It calls UpdateAsync when an id is known and CreateAsync otherwise, and
 * raises CloseRequested(true) only after that call succeeds. Failures are reported through
 * ErrorMessage and are not rethrown.
 */
using System.Globalization;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Controls;
using ZALDEREL.Checklist.App.Models;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class TaskEditorViewModel : ObservableObject
{
    private readonly ITaskManagementService _service;
    private readonly Application.Abstractions.IOnlineSessionContext _sessionContext;
    private readonly Application.Abstractions.IOwnerDelegatedEmployeeModeContext? _delegatedMode;
    private readonly Application.Services.IOwnerPinService? _ownerPin;
    /// <summary>
    /// Not readonly because SaveAsync can replace it with the entity id carried by
    /// PendingAdministrativeMutationException, so a later save updates that entity instead of
    /// creating another.
    /// </summary>
    private Guid? _id;
    /// <summary>
    /// Copied from details and passed into every draft unchanged; it is null for a new task, and
    /// this editor has no property that changes it.
    /// </summary>
    private readonly Guid? _assignedEmployeeId;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private bool _isActive = true;
    private TaskDayBlock _dayBlock = TaskDayBlock.Morning;
    private TaskExecutionType _executionType = TaskExecutionType.Checkbox;
    private TaskScheduleType _scheduleType = TaskScheduleType.Daily;
    /// <summary>
    /// The constructor uses the same placeholder when details have no ScheduledTime, so an untimed
    /// task reaches TimeInputMask.TryParseOptional with this text.
    /// </summary>
    private string _scheduledTimeText = "__:__";
    private DayOfWeek _scheduledDayOfWeek = DayOfWeek.Monday;
    private string _scheduledDayOfMonthText = "1";
    private string _monthlyWindowDaysText = "1";
    /// <summary>
    /// A new task starts with today's date, but editing a task whose details have no OneTimeDate
    /// sets this to null.
    /// </summary>
    private DateTime? _oneTimeDate = DateTime.Today;
    private string _errorMessage = string.Empty;

    // Условия показателя выполнения («задачи с условиями»).
    private string _metricUnit = string.Empty;
    private bool _numberAllowsFraction = true;
    private string _numberMinimumText = string.Empty;
    private string _numberMaximumText = string.Empty;
    private bool _answerRequired = true;
    private string _textMaxLengthText = "2000";

    /// <summary>
    /// Each option pairs an enum value with the Russian label shown in the picker; the order of the
    /// entries is the display order.
    /// </summary>
    public IReadOnlyList<SelectionOption<TaskDayBlock>> DayBlockOptions { get; } =
    [
        new(TaskDayBlock.Morning, "Утро"),
        new(TaskDayBlock.Day, "Днём"),
        new(TaskDayBlock.Closing, "Перед закрытием"),
        new(TaskDayBlock.Scheduled, "По графику")
    ];

    public IReadOnlyList<SelectionOption<TaskExecutionType>> ExecutionTypeOptions { get; } =
    [
        new(TaskExecutionType.Checkbox, "Обычная галочка"),
        new(TaskExecutionType.TemperatureHumidity, "Температура и влажность"),
        new(TaskExecutionType.Number, "Число"),
        new(TaskExecutionType.Text, "Текст")
    ];

    public IReadOnlyList<SelectionOption<TaskScheduleType>> ScheduleTypeOptions { get; } =
    [
        new(TaskScheduleType.Daily, "Каждый день"),
        new(TaskScheduleType.Weekly, "Еженедельно"),
        new(TaskScheduleType.Monthly, "Ежемесячно"),
        new(TaskScheduleType.OneTime, "Один раз")
    ];

    public IReadOnlyList<SelectionOption<DayOfWeek>> DayOfWeekOptions { get; } =
    [
        new(DayOfWeek.Monday, "Понедельник"),
        new(DayOfWeek.Tuesday, "Вторник"),
        new(DayOfWeek.Wednesday, "Среда"),
        new(DayOfWeek.Thursday, "Четверг"),
        new(DayOfWeek.Friday, "Пятница"),
        new(DayOfWeek.Saturday, "Суббота"),
        new(DayOfWeek.Sunday, "Воскресенье")
    ];

    public TaskEditorViewModel(
        ITaskManagementService service,
        TaskDefinitionDetails? details,
        Application.Abstractions.IOnlineSessionContext sessionContext,
        Application.Abstractions.IOwnerDelegatedEmployeeModeContext? delegatedMode = null,
        Application.Services.IOwnerPinService? ownerPin = null)
    {
        _service = service;
        _sessionContext = sessionContext;
        _delegatedMode = delegatedMode;
        _ownerPin = ownerPin;
        _id = details?.Id;
        _assignedEmployeeId = details?.AssignedEmployeeId;
        if (details is not null)
        {
            _name = details.Name;
            _description = details.Description ?? string.Empty;
            _isActive = details.IsActive;
            _dayBlock = details.DayBlock;
            _executionType = details.ExecutionType;
            _scheduleType = details.ScheduleType;
            // Times are formatted with the 24-hour pattern, for example 09:30, so that SaveAsync
            // can parse them back in the HH:mm form its error message names.
            _scheduledTimeText = details.ScheduledTime?.ToString("HH:mm") ?? "__:__";
            _scheduledDayOfWeek = details.ScheduledDayOfWeek ?? DayOfWeek.Monday;
            _scheduledDayOfMonthText = details.ScheduledDayOfMonth?.ToString(CultureInfo.InvariantCulture) ?? "1";
            _monthlyWindowDaysText = details.MonthlyWindowDays.ToString(CultureInfo.InvariantCulture);
            // The DateOnly becomes midnight of that day; SaveAsync turns it back with
            // DateOnly.FromDateTime, so the time part never reaches the draft.
            _oneTimeDate = details.OneTimeDate?.ToDateTime(TimeOnly.MinValue);
            _metricUnit = details.MetricUnit ?? string.Empty;
            _numberAllowsFraction = details.NumberAllowsFraction;
            // ru-RU formats 12.5m as "12,5"; ParseOptionalBound swaps the comma for a dot before
            // parsing invariantly, so a loaded bound survives an unedited save.
            _numberMinimumText = details.NumberMinimum?.ToString(CultureInfo.GetCultureInfo("ru-RU")) ?? string.Empty;
            _numberMaximumText = details.NumberMaximum?.ToString(CultureInfo.GetCultureInfo("ru-RU")) ?? string.Empty;
            _answerRequired = details.AnswerRequired;
            _textMaxLengthText = details.TextMaxLength.ToString(CultureInfo.InvariantCulture);
        }

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // Cancel reports false through the same event that a successful save uses to report true.
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(false));
        // These commands go through the SelectedScheduleType setter so that IsWeekly, IsMonthly
        // and IsOneTime are re-notified along with the value.
        SelectDailyScheduleCommand = new RelayCommand(() => SelectedScheduleType = TaskScheduleType.Daily);
        SelectWeeklyScheduleCommand = new RelayCommand(() => SelectedScheduleType = TaskScheduleType.Weekly);
        SelectMonthlyScheduleCommand = new RelayCommand(() => SelectedScheduleType = TaskScheduleType.Monthly);
        SelectOneTimeScheduleCommand = new RelayCommand(() => SelectedScheduleType = TaskScheduleType.OneTime);
    }

    public event Action<bool>? CloseRequested;
    /// <summary>
    /// Depends on _id, which SaveAsync can set after construction; that is why SaveAsync raises a
    /// change for DialogTitle itself.
    /// </summary>
    public string DialogTitle => _id is null ? "Новая задача" : "Редактирование задачи";
    public string DialogSubtitle => _id is null
        ? ProductTerminology.Current("Настройте новую задачу магазина", "Настройте новую задачу точки")
        : "Измените параметры и сохраните задачу";
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SelectDailyScheduleCommand { get; }
    public ICommand SelectWeeklyScheduleCommand { get; }
    public ICommand SelectMonthlyScheduleCommand { get; }
    public ICommand SelectOneTimeScheduleCommand { get; }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public TaskDayBlock SelectedDayBlock { get => _dayBlock; set => SetProperty(ref _dayBlock, value); }
    public TaskExecutionType SelectedExecutionType
    {
        get => _executionType;
        set
        {
            // SetProperty returns true only when the value actually changed, so the dependent
            // flags are re-notified only on a real change.
            if (SetProperty(ref _executionType, value))
            {
                OnPropertyChanged(nameof(IsNumber));
                OnPropertyChanged(nameof(IsText));
                OnPropertyChanged(nameof(IsMetric));
            }
        }
    }

    public bool IsNumber => SelectedExecutionType is TaskExecutionType.Number;
    public bool IsText => SelectedExecutionType is TaskExecutionType.Text;
    /// <summary>
    /// True for Number and Text only; Checkbox and TemperatureHumidity have no answer-required
    /// setting in the draft.
    /// </summary>
    public bool IsMetric => IsNumber || IsText;

    public string MetricUnit { get => _metricUnit; set => SetProperty(ref _metricUnit, value); }
    public bool NumberAllowsFraction { get => _numberAllowsFraction; set => SetProperty(ref _numberAllowsFraction, value); }
    public string NumberMinimumText { get => _numberMinimumText; set => SetProperty(ref _numberMinimumText, value); }
    public string NumberMaximumText { get => _numberMaximumText; set => SetProperty(ref _numberMaximumText, value); }
    public bool AnswerRequired { get => _answerRequired; set => SetProperty(ref _answerRequired, value); }
    public string TextMaxLengthText { get => _textMaxLengthText; set => SetProperty(ref _textMaxLengthText, value); }

    public TaskScheduleType SelectedScheduleType
    {
        get => _scheduleType;
        set
        {
            if (SetProperty(ref _scheduleType, value))
            {
                OnPropertyChanged(nameof(IsWeekly));
                OnPropertyChanged(nameof(IsMonthly));
                OnPropertyChanged(nameof(IsOneTime));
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
                // Re-raised on every edit so the UI can show an invalid time while the user types,
                // before any save is attempted.
                OnPropertyChanged(nameof(IsScheduledTimeValid));
            }
        }
    }

    public DayOfWeek SelectedDayOfWeek { get => _scheduledDayOfWeek; set => SetProperty(ref _scheduledDayOfWeek, value); }
    public string ScheduledDayOfMonthText { get => _scheduledDayOfMonthText; set => SetProperty(ref _scheduledDayOfMonthText, value); }
    public string MonthlyWindowDaysText { get => _monthlyWindowDaysText; set => SetProperty(ref _monthlyWindowDaysText, value); }
    public DateTime? OneTimeDate { get => _oneTimeDate; set => SetProperty(ref _oneTimeDate, value); }
    /// <summary>
    /// Only SaveAsync writes this, clearing it at the start of each attempt and setting it on any
    /// failure.
    /// </summary>
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public bool IsWeekly => SelectedScheduleType is TaskScheduleType.Weekly;
    public bool IsMonthly => SelectedScheduleType is TaskScheduleType.Monthly;
    public bool IsOneTime => SelectedScheduleType is TaskScheduleType.OneTime;
    public bool IsScheduledTimeValid => TimeInputMask.TryParseOptional(ScheduledTimeText, out _);

    private async Task SaveAsync()
    {
        // Cleared first so that a message from an earlier failed attempt does not stay on screen
        // after this attempt.
        ErrorMessage = string.Empty;
        // Access is checked before any parsing, so a denied session gets this message even when
        // the inputs are invalid.
        if (!HasOwnerAccess)
        {
            ErrorMessage = "Сессия владельца завершена. Закройте редактор и войдите снова.";
            return;
        }
        try
        {
            // The time is parsed for every schedule type, not only for timed ones, so an
            // unparsable time blocks any save.
            if (!TimeInputMask.TryParseOptional(ScheduledTimeText, out var scheduledTime))
                throw new ChecklistValidationException("Время должно быть указано в формате HH:mm.");
            // For a schedule that is not monthly the draft gets no day of month and a window of 1,
            // whatever the monthly fields contain.
            int? dayOfMonth = null;
            var windowDays = 1;
            if (IsMonthly)
            {
                if (!int.TryParse(ScheduledDayOfMonthText, out var day))
                    throw new ChecklistValidationException("Укажите число месяца от 1 до 31.");
                dayOfMonth = day;
                if (!int.TryParse(MonthlyWindowDaysText, out windowDays))
                    throw new ChecklistValidationException("Укажите окно выполнения от 1 до 28 дней.");
            }

            // Bounds are parsed only for the Number type; text left in these fields by an earlier
            // choice of Number is otherwise ignored.
            decimal? numberMinimum = IsNumber ? ParseOptionalBound(NumberMinimumText, "Минимум") : null;
            decimal? numberMaximum = IsNumber ? ParseOptionalBound(NumberMaximumText, "Максимум") : null;
            // Equal bounds pass; only a minimum strictly above the maximum is rejected, for
            // example 10 and 5.
            if (numberMinimum.HasValue && numberMaximum.HasValue && numberMinimum.Value > numberMaximum.Value)
                throw new ChecklistValidationException("Минимум не может быть больше максимума.");
            if (IsNumber && MetricUnit.Trim().Length > MetricTaskValidation.MaximumUnitLength)
                throw new ChecklistValidationException("Единица измерения должна содержать не более 32 символов.");
            // && binds tighter than ||, so both bounds are tested only for the Number type with
            // fractions disallowed: "1,5" gives 1.5, Truncate gives 1, and that fails, while "2,0"
            // passes because decimal 2.0 equals 2.
            if (IsNumber && !NumberAllowsFraction && (numberMinimum is { } mn && decimal.Truncate(mn) != mn
                || numberMaximum is { } mx && decimal.Truncate(mx) != mx))
            {
                throw new ChecklistValidationException("Для целых чисел укажите целые границы.");
            }
            // Non-text types send 2000; for Text a failed TryParse sets the value to 0, and the
            // throw covers that case as well.
            var textMaxLength = 2000;
            if (IsText && (!int.TryParse(TextMaxLengthText, out textMaxLength) || textMaxLength is < 1 or > MetricTaskValidation.MaximumTextLength))
                throw new ChecklistValidationException("Максимальная длина текста — от 1 до 4000 символов.");

            // Fields that do not apply to the chosen types are normalised: day of week only for
            // weekly, date only for one-time, unit only for Number, and fraction and
            // answer-required default to true.
            var draft = new TaskDefinitionDraft(
                Name,
                Description,
                IsActive,
                SelectedDayBlock,
                SelectedExecutionType,
                SelectedScheduleType,
                scheduledTime,
                IsWeekly ? SelectedDayOfWeek : null,
                dayOfMonth,
                IsOneTime && OneTimeDate.HasValue ? DateOnly.FromDateTime(OneTimeDate.Value) : null,
                _assignedEmployeeId,
                windowDays,
                IsNumber ? MetricUnit.Trim() : null,
                IsNumber ? NumberAllowsFraction : true,
                numberMinimum,
                numberMaximum,
                IsMetric ? AnswerRequired : true,
                textMaxLength);
            // An id from details, or one captured from an earlier pending-mutation failure, turns
            // this save into an update.
            if (_id is { } existingId)
            {
                await _service.UpdateAsync(existingId, draft);
            }
            else
            {
                await _service.CreateAsync(draft);
            }
            // Reached only if the service call finished without throwing, so the dialog closes as
            // saved only on success.
            CloseRequested?.Invoke(true);
        }
        catch (PendingAdministrativeMutationException ex)
        {
            // Keeping the returned id means a retry updates the pending entity instead of creating
            // a duplicate, and the title switches to editing.
            _id = ex.EntityId;
            ErrorMessage = ex.Message;
            OnPropertyChanged(nameof(DialogTitle));
        }
        catch (ChecklistValidationException ex)
        {
            // Validation messages, whether from this method or from the service, are shown to the
            // user word for word.
            ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            // Платформенные исключения скрываются.
            ErrorMessage = "Не удалось сохранить задачу. Повторите попытку.";
        }
    }

    /// <summary>
    /// Blank or null text gives null, meaning no bound. Surrounding whitespace is trimmed and a
    /// comma counts as a decimal point, so "-3,25" gives -3.25. Only a sign and a decimal point are
    /// allowed, so "1 000" or "1e3" throws with the label as a prefix.
    /// </summary>
    private static decimal? ParseOptionalBound(string? text, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!decimal.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
        {
            throw new ChecklistValidationException($"{label}: укажите число, например 12,5.");
        }
        return value;
    }
    private bool HasOwnerAccess
    {
        get
        {
            // An active delegated employee mode always denies saving, even to an owner. When a PIN
            // service is given, AdministrativeAccess decides. Otherwise the session must be a user
            // account with the Owner role.
            return _delegatedMode?.IsActive != true
                   && (_ownerPin is not null
                       ? AdministrativeAccess.IsAllowed(_ownerPin, _sessionContext)
                       : _sessionContext.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner });
        }
    }
}
