/*
 * Builds the checklist screen for one work date. LoadAsync fetches the day's snapshot and the
 * store settings, works out from the session and delegated mode whether the user may change
 * anything, and then rebuilds the per-block task and measurement collections. Child item view
 * models report changes through HandleTaskStateChanged, which recomputes the progress counts and
 * raises TaskStateChanged. Metric input drafts live in a dictionary keyed by task, date and
 * session identity, so a typed but unsaved value is restored when the same context reloads. A
 * generation counter and an identity key make any LoadAsync that has been overtaken stop before it
 * touches the collections.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class TodayViewModel : ObservableObject
{
    private readonly ITodayChecklistService _service;
    private readonly ITimedTaskStateService _timedTaskStateService;
    private readonly IStoreSettingsService _storeSettingsService;
    private readonly IStoreInternalTaskDialogService _internalTaskDialogService;
    private readonly ITaskNoteDialogService _taskNoteDialogService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IClimateMonitoringService _climateMonitoringService;
    /// <summary>
    /// Optional; wherever it is read, a null context counts as delegated mode being inactive.
    /// </summary>
    private readonly IOwnerDelegatedEmployeeModeContext? _delegatedMode;
    private readonly IOwnerDelegatedEmployeeOperations? _delegatedOperations;
    /// <summary>
    /// Incremented once per LoadAsync call; a load continues only while this still equals the
    /// number it took at its start.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Holds every task item created by the last load, including shift metrics. Progress totals and
    /// timed refreshes read this list, not the visible collections.
    /// </summary>
    private readonly List<TaskItemViewModel> _taskItems = [];
    /// <summary>
    /// Holds every measurement, including those left out of the visible collections during owner
    /// monitoring.
    /// </summary>
    private readonly List<TemperatureHumidityTaskViewModel> _measurements = [];
    /// <summary>
    /// Is not cleared on reload, so drafts outlive the item view models. An entry goes away when
    /// its task loads as completed or when an item reports a null value.
    /// </summary>
    private readonly Dictionary<MetricDraftKey, string> _metricDrafts = [];
    private DateOnly _workDate;
    private int _completedCount;
    private int _totalCount;
    private ICommand? _dailyRulesNavigationCommand;
    private bool _canCreateInternalTask;
    private bool _isOwnerMonitoring;
    private bool _showOwnerLatestClimate;
    private OwnerLatestClimateViewModel _ownerLatestClimate = new(null);

    public ObservableCollection<TaskItemViewModel> MorningTasks { get; } = [];
    public ObservableCollection<TaskItemViewModel> DayTasks { get; } = [];
    public ObservableCollection<TaskItemViewModel> ClosingTasks { get; } = [];
    public ObservableCollection<TaskItemViewModel> ScheduledTasks { get; } = [];
    public ObservableCollection<TaskItemViewModel> ShiftMetrics { get; } = [];
    public ObservableCollection<TemperatureHumidityTaskViewModel> MorningMeasurements { get; } = [];
    public ObservableCollection<TemperatureHumidityTaskViewModel> DayMeasurements { get; } = [];
    public ObservableCollection<TemperatureHumidityTaskViewModel> ClosingMeasurements { get; } = [];
    public ObservableCollection<TemperatureHumidityTaskViewModel> ScheduledMeasurements { get; } = [];

    public event EventHandler? TaskStateChanged;
    public event Action<Guid>? MetricInputRequested;

    public string CurrentDateDisplay { get; private set; } = string.Empty;
    public string ScheduledDayLabel { get; private set; } = string.Empty;
    public bool ShowShiftMetrics => ShiftMetrics.Count > 0;
    public DateOnly WorkDate => _workDate;
    /// <summary>
    /// False while any measurement holds unsaved input or is incomplete with a save command that
    /// cannot run. It is also false while any task is saving a metric, or can be toggled directly
    /// but its toggle command cannot run.
    /// </summary>
    public bool CanRefreshFromServer =>
        _measurements.All(x => !x.HasUnsavedInput && (x.IsCompleted || x.SaveCommand.CanExecute(null))) &&
        _taskItems.All(x => !x.IsSavingMetric && (!x.CanToggleDirectly || x.ToggleCommand.CanExecute(null)));

    public int CompletedCount
    {
        get => _completedCount;
        private set => SetProperty(ref _completedCount, value);
    }

    public int TotalCount
    {
        get => _totalCount;
        private set => SetProperty(ref _totalCount, value);
    }

    /// <summary>
    /// A zero total gives 0 instead of dividing. For example, 3 done of 7 gives 42.857…, which
    /// ProgressPercentText rounds to "43%".
    /// </summary>
    public double ProgressPercent => TotalCount == 0 ? 0 : CompletedCount * 100.0 / TotalCount;
    public string ProgressText => $"Выполнено {CompletedCount} из {TotalCount}";
    public string ProgressPercentText => $"{Math.Round(ProgressPercent):0}%";

    /// <summary>
    /// Section texts count only the visible collections, so in owner monitoring measurements are
    /// left out. Shift metrics and the scheduled block have no section text.
    /// </summary>
    public string MorningProgressText => BuildSectionProgress(MorningTasks, MorningMeasurements);
    public string DayProgressText => BuildSectionProgress(DayTasks, DayMeasurements);
    public string ClosingProgressText => BuildSectionProgress(ClosingTasks, ClosingMeasurements);
    public bool ShowMorningTasks => MorningTasks.Count > 0;
    public bool ShowDayTasks => DayTasks.Count > 0;
    public bool ShowClosingTasks => ClosingTasks.Count > 0;
    public bool ShowScheduledTasks => ScheduledTasks.Count > 0;
    public bool ShowMorningMeasurements => MorningMeasurements.Count > 0;
    public bool ShowDayMeasurements => DayMeasurements.Count > 0;
    public bool ShowClosingMeasurements => ClosingMeasurements.Count > 0;
    public bool ShowScheduledMeasurements => ScheduledMeasurements.Count > 0;
    /// <summary>
    /// Built from TotalCount, so hidden measurements still count as available modules.
    /// </summary>
    public bool HasAvailableModules => TotalCount > 0;
    public bool CanCreateInternalTask
    {
        get => _canCreateInternalTask;
        private set => SetProperty(ref _canCreateInternalTask, value);
    }
    public ICommand AddInternalTaskCommand { get; }
    public bool IsOwnerMonitoring
    {
        get => _isOwnerMonitoring;
        private set => SetProperty(ref _isOwnerMonitoring, value);
    }
    public bool ShowOwnerLatestClimate
    {
        get => _showOwnerLatestClimate;
        private set => SetProperty(ref _showOwnerLatestClimate, value);
    }
    public OwnerLatestClimateViewModel OwnerLatestClimate
    {
        get => _ownerLatestClimate;
        private set => SetProperty(ref _ownerLatestClimate, value);
    }

    public TodayViewModel(
        ITodayChecklistService service,
        ITimedTaskStateService timedTaskStateService,
        IStoreSettingsService storeSettingsService,
        IStoreInternalTaskDialogService internalTaskDialogService,
        ITaskNoteDialogService taskNoteDialogService,
        IOnlineSessionContext sessionContext,
        IClimateMonitoringService climateMonitoringService,
        IOwnerDelegatedEmployeeModeContext? delegatedMode = null,
        IOwnerDelegatedEmployeeOperations? delegatedOperations = null)
    {
        _service = service;
        _timedTaskStateService = timedTaskStateService;
        _storeSettingsService = storeSettingsService;
        _internalTaskDialogService = internalTaskDialogService;
        _taskNoteDialogService = taskNoteDialogService;
        _sessionContext = sessionContext;
        _climateMonitoringService = climateMonitoringService;
        _delegatedMode = delegatedMode;
        _delegatedOperations = delegatedOperations;
        AddInternalTaskCommand = new AsyncRelayCommand(AddInternalTaskAsync);
    }

    /// <summary>
    /// Each item captures the command when it is created in LoadAsync, so setting it after a load
    /// only affects the next load.
    /// </summary>
    public void SetDailyRulesNavigation(ICommand command)
    {
        _dailyRulesNavigationCommand = command;
    }

    public async Task LoadAsync(DateOnly workDate)
    {
        var load = Interlocked.Increment(ref _loadGeneration);
        // An empty task id turns the key into a snapshot of the session identity and delegated
        // flag. Comparing it after each await shows whether the user, location or mode changed
        // while the load was waiting.
        var draftKey = GetMetricDraftKey(Guid.Empty, workDate);
        using var diagnostics = TodayRefreshDiagnostics.Begin(_taskItems.Count > 0);
        diagnostics.Mark("REFRESH_START");
        _workDate = workDate;
        var snapshot = await _service.GetForDateAsync(workDate);
        var storeSettings = await _storeSettingsService.GetAsync();
        // Drops the result if a newer LoadAsync started or the identity changed. Nothing has been
        // modified yet, apart from _workDate.
        if (load != _loadGeneration || draftKey != GetMetricDraftKey(Guid.Empty, workDate)) return;
        // Owner monitoring means a user-account session with the Owner role outside delegated mode. A
        // null session gives false.
        IsOwnerMonitoring = _delegatedMode?.IsActive != true &&
            _sessionContext.Session?.PrincipalType == RuntimePrincipalType.UserAccount &&
            _sessionContext.Session.EmployeeRole == EmployeeRole.Owner;
        ShowOwnerLatestClimate = IsOwnerMonitoring && storeSettings.ClimateModuleEnabled;
        // Device edits need the non-delegated, non-monitoring path. A null session or entitlement
        // still allows them; only an explicit false blocks them.
        var deviceMutationAllowed = !IsOwnerMonitoring && !(_delegatedMode?.IsActive ?? false) &&
            _sessionContext.Session?.Entitlement?.StoreDeviceMutationAllowed != false;
        // Owner edits need delegated mode to be active and the delegated operations to be online.
        // Together with the previous rule, at most one of the two paths can be true.
        var ownerMutationAllowed = !IsOwnerMonitoring && (_delegatedMode?.IsActive ?? false) &&
            _delegatedOperations?.IsOnline == true &&
            _sessionContext.Session?.Entitlement?.OwnerMutationAllowed != false;
        var mutationAllowed = deviceMutationAllowed || ownerMutationAllowed;
        // The latest climate reading is fetched only when the panel is shown; otherwise an empty
        // view model replaces the old one.
        OwnerLatestClimate = ShowOwnerLatestClimate
            ? new OwnerLatestClimateViewModel(await _climateMonitoringService.GetLatestAsync())
            : new OwnerLatestClimateViewModel(null);
        CanCreateInternalTask = StoreInternalTaskAccess.CanCreate(_sessionContext.Session, storeSettings, _delegatedMode?.IsActive ?? false) && mutationAllowed;
        await diagnostics.WaitAtBoundaryAsync();
        // Repeated because the climate fetch and the diagnostics wait are further awaits during
        // which a newer load or a session change can happen.
        if (load != _loadGeneration || draftKey != GetMetricDraftKey(Guid.Empty, workDate)) return;

        diagnostics.Mark("COLLECTION_REPLACE_START");
        // All visible collections and both backing lists are emptied before the rebuild, so items
        // from an earlier date never mix with the new ones.
        MorningTasks.Clear();
        DayTasks.Clear();
        ClosingTasks.Clear();
        ScheduledTasks.Clear();
        ShiftMetrics.Clear();
        MorningMeasurements.Clear();
        DayMeasurements.Clear();
        ClosingMeasurements.Clear();
        ScheduledMeasurements.Clear();
        _taskItems.Clear();
        _measurements.Clear();

        foreach (var task in snapshot.Tasks)
        {
            // Tasks whose module is unavailable for these store settings are skipped entirely and
            // are left out of the progress counts too.
            if (!StoreModuleAvailability.IsAvailable(task, storeSettings)) continue;
            if (task.ExecutionType == TaskExecutionType.TemperatureHumidity)
            {
                var measurement = new TemperatureHumidityTaskViewModel(
                    task,
                    workDate,
                    _service,
                    _timedTaskStateService,
                    HandleTaskStateChanged,
                    _taskNoteDialogService,
                    mutationAllowed);
                _measurements.Add(measurement);
                // In owner monitoring, measurements are still created, tracked and counted but are
                // not shown in any block.
                if (!IsOwnerMonitoring)
                {
                    GetMeasurementCollection(task.DayBlock).Add(measurement);
                }
            }
            else
            {
                var metricDraftKey = GetMetricDraftKey(task.Id, workDate);
                // A completed task drops its draft, so an old unsaved value is not offered again
                // on the next load.
                if (task.IsCompleted) _metricDrafts.Remove(metricDraftKey);
                // The item receives the stored draft, a callback that stores the draft or removes
                // it on null, and a check that is true only while the identity key and _workDate
                // still match the context this item was built for.
                var taskItem = new TaskItemViewModel(
                                   task,
                                   workDate,
                                   _service,
                                   _timedTaskStateService,
                                   HandleTaskStateChanged,
                                   _dailyRulesNavigationCommand,
                                   _taskNoteDialogService,
                                   mutationAllowed,
                                   _metricDrafts.GetValueOrDefault(metricDraftKey),
                                   value => { if (value is null) _metricDrafts.Remove(metricDraftKey); else _metricDrafts[metricDraftKey] = value; },
                                   () => metricDraftKey == GetMetricDraftKey(task.Id, workDate) && _workDate == workDate,
                                   id => MetricInputRequested?.Invoke(id));
                _taskItems.Add(taskItem);
                // Metric tasks go to ShiftMetrics whatever their day block; every other task goes
                // to the collection for its block.
                if (taskItem.IsMetric) ShiftMetrics.Add(taskItem);
                else GetCollection(task.DayBlock).Add(taskItem);
            }
        }
        diagnostics.Mark("COLLECTION_REPLACE_END");

        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        var formattedDate = workDate.ToDateTime(TimeOnly.MinValue).ToString("dddd, d MMMM", culture);
        // The first character is upper-cased separately because the culture formats the weekday in
        // lower case.
        CurrentDateDisplay = char.ToUpper(formattedDate[0], culture) + formattedDate[1..];
        ScheduledDayLabel = workDate.ToDateTime(TimeOnly.MinValue).ToString("dddd", culture).ToUpper(culture);
        // These two properties have plain private setters, so their change has to be announced
        // here by hand.
        OnPropertyChanged(nameof(CurrentDateDisplay));
        OnPropertyChanged(nameof(ScheduledDayLabel));
        NotifyModuleVisibilityChanged();
        RecalculateProgress();
        diagnostics.Complete(TotalCount, CompletedCount);
    }

    /// <summary>
    /// Covers hidden measurements as well, because it walks the backing lists.
    /// </summary>
    public void RefreshTimedStates()
    {
        foreach (var task in _taskItems)
        {
            task.RefreshTimingState();
        }

        foreach (var measurement in _measurements)
        {
            measurement.RefreshTimingState();
        }
    }
    /// <summary>
    /// Marks only the item whose id matches and clears the flag on every other one; an id that
    /// matches nothing clears all highlights.
    /// </summary>
    public void HighlightTask(Guid taskDefinitionId)
    {
        foreach (var task in _taskItems) task.IsReminderTarget = task.Id == taskDefinitionId;
        foreach (var measurement in _measurements) measurement.IsReminderTarget = measurement.Id == taskDefinitionId;
    }

    /// <summary>
    /// An unknown block throws. Inside LoadAsync this happens after the collections were cleared,
    /// leaving them partly filled.
    /// </summary>
    private ObservableCollection<TaskItemViewModel> GetCollection(TaskDayBlock block) => block switch
    {
        TaskDayBlock.Morning => MorningTasks,
        TaskDayBlock.Day => DayTasks,
        TaskDayBlock.Closing => ClosingTasks,
        TaskDayBlock.Scheduled => ScheduledTasks,
        _ => throw new ArgumentOutOfRangeException(nameof(block), block, null)
    };

    private ObservableCollection<TemperatureHumidityTaskViewModel> GetMeasurementCollection(TaskDayBlock block) =>
        block switch
        {
            TaskDayBlock.Morning => MorningMeasurements,
            TaskDayBlock.Day => DayMeasurements,
            TaskDayBlock.Closing => ClosingMeasurements,
            TaskDayBlock.Scheduled => ScheduledMeasurements,
            _ => throw new ArgumentOutOfRangeException(nameof(block), block, null)
        };

    /// <summary>
    /// TotalCount and CompletedCount notify through SetProperty. The texts and flags computed from
    /// them are raised here by hand. For example, 4 tasks with 3 done and 2 measurements with 1
    /// done give 4 of 6.
    /// </summary>
    private void RecalculateProgress()
    {
        TotalCount = _taskItems.Count + _measurements.Count;
        CompletedCount = _taskItems.Count(task => task.IsCompleted) + _measurements.Count(task => task.IsCompleted);
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(ProgressPercentText));
        OnPropertyChanged(nameof(MorningProgressText));
        OnPropertyChanged(nameof(DayProgressText));
        OnPropertyChanged(nameof(ClosingProgressText));
        OnPropertyChanged(nameof(HasAvailableModules));
    }

    /// <summary>
    /// These flags are computed from collection counts and do not notify on their own, so they are
    /// raised once after each rebuild.
    /// </summary>
    private void NotifyModuleVisibilityChanged()
    {
        OnPropertyChanged(nameof(ShowMorningTasks));
        OnPropertyChanged(nameof(ShowDayTasks));
        OnPropertyChanged(nameof(ShowClosingTasks));
        OnPropertyChanged(nameof(ShowScheduledTasks));
        OnPropertyChanged(nameof(ShowMorningMeasurements));
        OnPropertyChanged(nameof(ShowDayMeasurements));
        OnPropertyChanged(nameof(ShowClosingMeasurements));
        OnPropertyChanged(nameof(ShowScheduledMeasurements));
        OnPropertyChanged(nameof(ShowShiftMetrics));
    }

    /// <summary>
    /// A change in any field gives an unequal key, because the record compares every member by
    /// value. This separates drafts per date, location, employee, organization, account, device and
    /// delegated mode.
    /// </summary>
    private MetricDraftKey GetMetricDraftKey(Guid taskId, DateOnly date) =>
        new(
            taskId,
            date,
            _sessionContext.LocationId,
            _sessionContext.EmployeeId,
            _sessionContext.Session?.OrganizationId,
            _sessionContext.Session?.UserAccountId,
            _sessionContext.Session?.StoreDeviceId,
            _delegatedMode?.IsActive == true);

    /// <summary>
    /// Called by the child items after their state changes. It updates the counts before listeners
    /// hear of the change, so they read current totals.
    /// </summary>
    private void HandleTaskStateChanged()
    {
        RecalculateProgress();
        TodayRefreshDiagnostics.RecordTodayState(TotalCount, CompletedCount);
        TaskStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The flag is checked again because the command itself is not disabled when the flag is false.
    /// After a save, the current date is reloaded and listeners are then told that task state
    /// changed.
    /// </summary>
    private async Task AddInternalTaskAsync()
    {
        if (!CanCreateInternalTask) return;
        var saved = await _internalTaskDialogService.ShowAsync(_workDate);
        if (!saved) return;
        await LoadAsync(_workDate);
        TaskStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Both sequences are turned into lists so that each is enumerated only once. For example, 2 of
    /// 3 tasks done and 1 of 2 measurements done gives "3 / 5".
    /// </summary>
    private static string BuildSectionProgress(
        IEnumerable<TaskItemViewModel> checkboxTasks,
        IEnumerable<TemperatureHumidityTaskViewModel> measurements)
    {
        var checkboxes = checkboxTasks.ToList();
        var measurementItems = measurements.ToList();
        var total = checkboxes.Count + measurementItems.Count;
        var completed = checkboxes.Count(task => task.IsCompleted) +
                        measurementItems.Count(task => task.IsCompleted);
        return $"{completed} / {total}";
    }

    /// <summary>
    /// Value equality across all eight members is what makes the draft dictionary lookups and the
    /// identity checks in LoadAsync work.
    /// </summary>
    private sealed record MetricDraftKey(
        Guid TaskId, DateOnly WorkDate, Guid LocationId, Guid? EmployeeId,
        Guid? OrganizationId, Guid? UserId, Guid? DeviceId, bool Delegated);
}
