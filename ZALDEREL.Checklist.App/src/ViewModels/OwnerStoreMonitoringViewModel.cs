/*
 * Shows one day of checklist monitoring for the store selected in a signed-in owner session. The
 * view covers tasks split into two columns, shift metrics, climate readings, climate history and
 * completion progress. Every date change, initialize, reload and refresh goes through
 * LoadDateAsync. It starts a numbered, cancellable load request, can bootstrap store data from the
 * server first, then reads the day snapshot and applies it only while that request is still the
 * newest one for the same store. A session change bumps the request number, cancels the running
 * load and clears the display on the dispatcher thread if the store changed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerStoreMonitoringViewModel : ObservableObject
{
    /// <summary>
    /// Day and month names in the date displays come from this culture whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Pairs a load's number with its own cancellation source. IsCurrent compares the number with
    /// _loadRequestId, and CompleteLoad compares the source by reference with the active one.
    /// </summary>
    private sealed record LoadRequest(long Id, CancellationTokenSource Cancellation);

    private readonly IOwnerStoreMonitoringService _service;
    private readonly IStoreBootstrapService _bootstrapService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly TimeProvider _timeProvider;
    private readonly AsyncRelayCommand _refreshCommand;
    private readonly RelayCommand _toggleClimateHistoryCommand;
    /// <summary>
    /// Guards _loadRequestId and _activeLoadCancellation, which the session event can change from a
    /// thread other than the one running loads.
    /// </summary>
    private readonly object _loadGate = new();
    /// <summary>
    /// Captures the dispatcher of the constructing thread, or null if that thread has none. The
    /// session handler uses it to run display updates back on that thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher? _dispatcher =
        System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);

    /// <summary>
    /// Source of the newest load still running, or null once it completes. BeginLoad and a session
    /// change cancel it.
    /// </summary>
    private CancellationTokenSource? _activeLoadCancellation;
    /// <summary>
    /// Grows with each new load and each session change, so every older request then fails
    /// IsCurrent.
    /// </summary>
    private long _loadRequestId;
    private DateOnly _selectedWorkDate;
    private DateOnly _maximumWorkDate;
    private int _completedCount;
    private int _totalCount;
    private bool _showClimateMonitoring;
    private bool _isClimateHistoryExpanded;
    private bool _isInitialized;
    private bool _isRefreshing;
    private bool _refreshFailed;
    /// <summary>
    /// Store whose data is on screen, null when nothing is shown. SelectDateAsync and
    /// RefreshSessionPresentation compare it with the session's current store.
    /// </summary>
    private Guid? _displayedStoreLocationId;
    private OwnerLatestClimateViewModel _latestClimate = new(null);
    private string _refreshStatusText = string.Empty;

    public ObservableCollection<HistoryTaskItemViewModel> Tasks { get; } = [];

    /// <summary>
    /// ApplySnapshot fills the two column lists alternately with the non-metric tasks.
    /// </summary>
    public ObservableCollection<HistoryTaskItemViewModel> LeftColumnTasks { get; } = [];

    public ObservableCollection<HistoryTaskItemViewModel> RightColumnTasks { get; } = [];

    public ObservableCollection<HistoryTaskItemViewModel> ShiftMetrics { get; } = [];

    public ObservableCollection<ClimateHistoryItemViewModel> HistoricalClimate { get; } = [];

    public ObservableCollection<OwnerClimateHistoryDayViewModel> ClimateHistoryDays { get; } = [];

    public OwnerStoreMonitoringViewModel(
        IOwnerStoreMonitoringService service,
        IStoreBootstrapService bootstrapService,
        IOnlineSessionContext sessionContext,
        TimeProvider timeProvider)
    {
        _service = service;
        _bootstrapService = bootstrapService;
        _sessionContext = sessionContext;
        _timeProvider = timeProvider;
        // Until InitializeAsync supplies a maximum, the latest selectable date is today's local
        // date from the time provider.
        _maximumWorkDate = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        _selectedWorkDate = _maximumWorkDate;
        PreviousDayCommand = new AsyncRelayCommand(ShowPreviousDayAsync);
        NextDayCommand = new AsyncRelayCommand(ShowNextDayAsync);
        TodayCommand = new AsyncRelayCommand(ShowTodayAsync);
        // Refresh is enabled only while no refresh runs and the session has an owner store.
        // IsRefreshing and RefreshSessionPresentation raise CanExecuteChanged when either of these
        // changes.
        _refreshCommand = new AsyncRelayCommand(RefreshAsync, () => CanRefresh);
        RefreshCommand = _refreshCommand;
        _toggleClimateHistoryCommand = new RelayCommand(
            ToggleClimateHistory,
            () => ShowClimateMonitoring);
        ToggleClimateHistoryCommand = _toggleClimateHistoryCommand;
        // Session changes must invalidate running loads and may clear the display;
        // SessionContext_SessionChanged handles both.
        _sessionContext.SessionChanged += SessionContext_SessionChanged;
    }

    public ICommand PreviousDayCommand { get; }

    public ICommand NextDayCommand { get; }

    public ICommand TodayCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ToggleClimateHistoryCommand { get; }

    public DateOnly SelectedWorkDate => _selectedWorkDate;

    /// <summary>
    /// Both dates are exposed as DateTime values at midnight of the work date.
    /// </summary>
    public DateTime SelectedDate => _selectedWorkDate.ToDateTime(TimeOnly.MinValue);

    public DateTime MaximumDate => _maximumWorkDate.ToDateTime(TimeOnly.MinValue);

    public string CurrentDateDisplay => FormatDate(_selectedWorkDate, includeYear: false);

    public string DateDisplay => FormatDate(_selectedWorkDate, includeYear: true);

    public string ProgressText => $"Выполнено {CompletedCount} из {TotalCount}";

    /// <summary>
    /// Example: 3 of 8 done gives 37.5, which ProgressPercentText shows as 38%. With no tasks the
    /// value stays 0 instead of dividing by zero.
    /// </summary>
    public double ProgressPercent => TotalCount == 0
        ? 0
        : CompletedCount * 100d / TotalCount;

    public string ProgressPercentText => $"{Math.Round(ProgressPercent):0}%";

    /// <summary>
    /// Next is allowed only before the maximum date, while Today is allowed on any other date.
    /// </summary>
    public bool CanGoNext => _selectedWorkDate < _maximumWorkDate;

    public bool CanGoToday => _selectedWorkDate != _maximumWorkDate;

    public bool HasTasks => Tasks.Count > 0;

    public bool HasNoTasks => !HasTasks;

    public bool HasShiftMetrics => ShiftMetrics.Count > 0;

    public bool HasNoShiftMetrics => !HasShiftMetrics;

    public bool HasHistoricalClimate => HistoricalClimate.Count > 0;

    public bool HasNoHistoricalClimate => !HasHistoricalClimate;

    public bool HasClimateHistoryDays => ClimateHistoryDays.Count > 0;

    public bool HasNoClimateHistoryDays => !HasClimateHistoryDays;

    public string ClimateHistoryToggleText => IsClimateHistoryExpanded
        ? "Скрыть историю замеров"
        : "История замеров";

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            // SetProperty returns false when the value is unchanged, and the dependent
            // notifications are then skipped.
            if (!SetProperty(ref _isRefreshing, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanRefresh));
            OnPropertyChanged(nameof(RefreshButtonText));
            _refreshCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanRefresh => !IsRefreshing && CurrentOwnerStoreLocationId.HasValue;

    public string RefreshButtonText => IsRefreshing ? "Обновление..." : "Обновить данные";

    public string RefreshStatusText
    {
        get => _refreshStatusText;
        private set
        {
            if (!SetProperty(ref _refreshStatusText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasRefreshStatus));
        }
    }

    public bool HasRefreshStatus => !string.IsNullOrWhiteSpace(RefreshStatusText);

    public bool RefreshFailed
    {
        get => _refreshFailed;
        private set => SetProperty(ref _refreshFailed, value);
    }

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

    public bool ShowClimateMonitoring
    {
        get => _showClimateMonitoring;
        private set
        {
            if (!SetProperty(ref _showClimateMonitoring, value))
            {
                return;
            }

            // Hiding climate monitoring also collapses the history, so the history is collapsed
            // when monitoring is turned back on.
            if (!value)
            {
                IsClimateHistoryExpanded = false;
            }

            _toggleClimateHistoryCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsClimateHistoryExpanded
    {
        get => _isClimateHistoryExpanded;
        private set
        {
            if (!SetProperty(ref _isClimateHistoryExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ClimateHistoryToggleText));
        }
    }

    public OwnerLatestClimateViewModel LatestClimate
    {
        get => _latestClimate;
        private set => SetProperty(ref _latestClimate, value);
    }

    /// <summary>
    /// On the first call, or when the selection lies past the new maximum, the selection moves to
    /// the maximum. Later calls keep an earlier selected date. _isInitialized becomes true only
    /// after a load succeeds, so a failed first load keeps resetting to the maximum.
    /// </summary>
    public async Task InitializeAsync(DateOnly maximumWorkDate)
    {
        _maximumWorkDate = maximumWorkDate;
        if (!_isInitialized || _selectedWorkDate > maximumWorkDate)
        {
            _selectedWorkDate = maximumWorkDate;
        }

        if (await LoadDateAsync(_selectedWorkDate))
        {
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Reloads the selected date from the service without a server bootstrap and without reporting
    /// failures.
    /// </summary>
    public async Task ReloadAsync() => await LoadDateAsync(_selectedWorkDate);

    /// <summary>
    /// Bootstraps from the server before loading and reports failures in the status text.
    /// IsRefreshing disables the command for the whole call, and the finally block clears it even
    /// if the load throws.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!CanRefresh)
        {
            return;
        }

        IsRefreshing = true;
        RefreshFailed = false;
        RefreshStatusText = string.Empty;

        try
        {
            await LoadDateAsync(
                _selectedWorkDate,
                refreshFromServer: true,
                reportRefreshFailure: true);
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Dates after the maximum are clamped to it. The load is skipped only when the same date is
    /// already shown for the current store after a successful initialize. Otherwise even the same
    /// date reloads, for example after the session switched stores.
    /// </summary>
    public async Task SelectDateAsync(DateTime? selectedDate)
    {
        if (selectedDate is null)
        {
            return;
        }

        var selectedWorkDate = DateOnly.FromDateTime(selectedDate.Value);
        if (selectedWorkDate > _maximumWorkDate)
        {
            selectedWorkDate = _maximumWorkDate;
        }

        if (selectedWorkDate == _selectedWorkDate
            && _isInitialized
            && _displayedStoreLocationId is not null
            && _displayedStoreLocationId == CurrentOwnerStoreLocationId)
        {
            return;
        }

        await LoadDateAsync(selectedWorkDate);
    }

    private async Task ShowPreviousDayAsync() => await LoadDateAsync(_selectedWorkDate.AddDays(-1));

    private async Task ShowNextDayAsync()
    {
        if (CanGoNext)
        {
            await LoadDateAsync(_selectedWorkDate.AddDays(1));
        }
    }

    /// <summary>
    /// Jumps to the maximum date, which InitializeAsync may set to a date other than the local
    /// today.
    /// </summary>
    private async Task ShowTodayAsync() => await LoadDateAsync(_maximumWorkDate);

    /// <summary>
    /// Returns true only when a snapshot was applied. A load overtaken by a newer request or a
    /// session change returns false without touching the display. Failures set the status only when
    /// reportRefreshFailure is set.
    /// </summary>
    private async Task<bool> LoadDateAsync(
        DateOnly workDate,
        bool refreshFromServer = false,
        bool reportRefreshFailure = false)
    {
        // Read once, so every later IsCurrent check compares against the store this load started
        // with.
        var storeLocationId = CurrentOwnerStoreLocationId;
        // Starting a request cancels any load still running, so that load's awaits throw or its
        // results are discarded.
        var request = BeginLoad();
        // Switching date or store clears the old data at once, so one day's data never shows under
        // another date. Reloading the same date and store keeps the current data until the new
        // snapshot arrives.
        if (_displayedStoreLocationId != storeLocationId || _selectedWorkDate != workDate)
        {
            _selectedWorkDate = workDate;
            ClearDisplayedSnapshot();
        }

        try
        {
            // Without an owner store the load fails before any service is called.
            if (storeLocationId is null)
            {
                if (reportRefreshFailure)
                {
                    SetRefreshFailure();
                }
                return false;
            }

            if (refreshFromServer)
            {
                var result = await _bootstrapService.BootstrapAsync(
                    storeLocationId.Value,
                    request.Cancellation.Token);
                // A failed bootstrap sets the failure status only if this request is still
                // current, so an overtaken refresh cannot overwrite a newer one's status.
                if (!result.Succeeded)
                {
                    if (IsCurrent(request.Id, storeLocationId) && reportRefreshFailure)
                    {
                        SetRefreshFailure();
                    }
                    return false;
                }

                // Checked again after the await, because a newer load or a session change may have
                // happened meanwhile.
                if (!IsCurrent(request.Id, storeLocationId))
                {
                    return false;
                }
            }

            var snapshot = await _service.GetDayAsync(workDate, request.Cancellation.Token);
            if (!IsCurrent(request.Id, storeLocationId))
            {
                return false;
            }

            // A snapshot whose dates differ from the requested date is rejected instead of shown.
            if (snapshot.WorkDate != workDate || snapshot.Day.WorkDate != workDate)
            {
                if (reportRefreshFailure)
                {
                    SetRefreshFailure();
                }
                return false;
            }

            ApplySnapshot(workDate, storeLocationId.Value, snapshot);
            if (refreshFromServer)
            {
                RefreshFailed = false;
                // Example: a refresh finishing at 14:05 local time puts 14:05 in the status text.
                RefreshStatusText = $"Обновлено: {_timeProvider.GetLocalNow():HH:mm}";
            }
            return true;
        }
        catch (OperationCanceledException)
            when (request.Cancellation.IsCancellationRequested)
        {
            // Cancellation caused by a newer load or a session change ends quietly. Other
            // exceptions propagate unless reportRefreshFailure is set.
            return false;
        }
        catch when (reportRefreshFailure)
        {
            // During a refresh any other failure is swallowed and shown as a failure status, but
            // only while this request is still current.
            if (IsCurrent(request.Id, storeLocationId))
            {
                SetRefreshFailure();
            }
            return false;
        }
        finally
        {
            // Runs on every exit, including the early return for a missing store, so each
            // request's source is released.
            CompleteLoad(request);
        }
    }

    /// <summary>
    /// Replaces every list from the snapshot and records the store as displayed. Climate readings
    /// of all tasks, metric or not, go into one flat HistoricalClimate list.
    /// </summary>
    private void ApplySnapshot(
        DateOnly workDate,
        Guid storeLocationId,
        OwnerStoreDayMonitoringSnapshot snapshot)
    {
        _selectedWorkDate = workDate;
        _displayedStoreLocationId = storeLocationId;

        Tasks.Clear();
        LeftColumnTasks.Clear();
        RightColumnTasks.Clear();
        ShiftMetrics.Clear();
        HistoricalClimate.Clear();
        ClimateHistoryDays.Clear();

        foreach (var task in snapshot.Day.Tasks)
        {
            var item = new HistoryTaskItemViewModel(task);
            if (item.IsMetric)
            {
                ShiftMetrics.Add(item);
            }
            else
            {
                (Tasks.Count % 2 == 0 ? LeftColumnTasks : RightColumnTasks).Add(item);
                // The column is chosen before this add, so the count before adding drives the
                // alternation. The first, third and fifth non-metric tasks go left and the second
                // and fourth go right; metric tasks do not shift this.
                Tasks.Add(item);
            }

            foreach (var climateReading in task.ClimateReadings)
            {
                HistoricalClimate.Add(new ClimateHistoryItemViewModel(climateReading));
            }
        }

        foreach (var climateDay in snapshot.ClimateHistory)
        {
            ClimateHistoryDays.Add(new OwnerClimateHistoryDayViewModel(climateDay));
        }

        TotalCount = snapshot.Day.TotalCount;
        CompletedCount = snapshot.Day.CompletedCount;
        ShowClimateMonitoring = snapshot.ClimateMonitoringEnabled;
        LatestClimate = new OwnerLatestClimateViewModel(
            snapshot.LatestClimate);

        // The computed properties have no backing fields, so they are announced once the lists and
        // counts have changed.
        NotifyComputedProperties();
    }

    private void ToggleClimateHistory()
    {
        if (!ShowClimateMonitoring)
        {
            return;
        }

        IsClimateHistoryExpanded = !IsClimateHistoryExpanded;
    }

    private LoadRequest BeginLoad()
    {
        lock (_loadGate)
        {
            // Cancels the previous load before replacing it. The old source is disposed by that
            // load's own CompleteLoad, not here.
            _activeLoadCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _activeLoadCancellation = cancellation;
            return new LoadRequest(++_loadRequestId, cancellation);
        }
    }

    private bool IsCurrent(long requestId, Guid? storeLocationId)
    {
        lock (_loadGate)
        {
            // A request is current only if no newer load or session change came after it, the
            // active source is not cancelled, and the session still has the same owner store.
            return requestId == _loadRequestId
                && _activeLoadCancellation?.IsCancellationRequested == false
                && storeLocationId is not null
                && CurrentOwnerStoreLocationId == storeLocationId;
        }
    }

    private void CompleteLoad(LoadRequest request)
    {
        lock (_loadGate)
        {
            // Clears the active source only if it still belongs to this request, since a newer
            // load may already have replaced it.
            if (ReferenceEquals(_activeLoadCancellation, request.Cancellation))
            {
                _activeLoadCancellation = null;
            }
        }
        request.Cancellation.Dispose();
    }

    /// <summary>
    /// Only a signed-in owner account has a store. Any other session gives null, which
    /// disables refresh and fails loads.
    /// </summary>
    private Guid? CurrentOwnerStoreLocationId =>
        _sessionContext.Session is
        {
            PrincipalType: RuntimePrincipalType.UserAccount,
            EmployeeRole: EmployeeRole.Owner
        } session
            ? session.SelectedStoreLocationId
            : null;

    /// <summary>
    /// Bumping the number makes every running load fail IsCurrent even if it ignores its token.
    /// </summary>
    private void SessionContext_SessionChanged(object? sender, EventArgs e)
    {
        lock (_loadGate)
        {
            ++_loadRequestId;
            _activeLoadCancellation?.Cancel();
        }

        if (_dispatcher is not null && !_dispatcher.CheckAccess())
        {
            // BeginInvoke queues the update without waiting. The loads were already invalidated
            // under the lock before this point.
            _dispatcher.BeginInvoke(new Action(RefreshSessionPresentation));
            return;
        }

        RefreshSessionPresentation();
    }

    private void RefreshSessionPresentation()
    {
        // The data stays when the session still points at the displayed store. Otherwise the data
        // and any refresh status are cleared.
        if (_displayedStoreLocationId != CurrentOwnerStoreLocationId)
        {
            ClearDisplayedSnapshot();
            RefreshStatusText = string.Empty;
            RefreshFailed = false;
        }

        OnPropertyChanged(nameof(CanRefresh));
        _refreshCommand.RaiseCanExecuteChanged();
    }

    private void ClearDisplayedSnapshot()
    {
        _displayedStoreLocationId = null;
        Tasks.Clear();
        LeftColumnTasks.Clear();
        RightColumnTasks.Clear();
        ShiftMetrics.Clear();
        HistoricalClimate.Clear();
        ClimateHistoryDays.Clear();
        TotalCount = 0;
        CompletedCount = 0;
        // Setting this to false also collapses the climate history through the property setter.
        ShowClimateMonitoring = false;
        LatestClimate = new OwnerLatestClimateViewModel(null);
        NotifyComputedProperties();
    }

    private void SetRefreshFailure()
    {
        RefreshFailed = true;
        RefreshStatusText =
            "Не удалось обновить данные. Проверьте подключение к интернету.";
    }

    private void NotifyComputedProperties()
    {
        OnPropertyChanged(nameof(SelectedDate));
        OnPropertyChanged(nameof(MaximumDate));
        OnPropertyChanged(nameof(CurrentDateDisplay));
        OnPropertyChanged(nameof(DateDisplay));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressPercentText));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoToday));
        OnPropertyChanged(nameof(HasTasks));
        OnPropertyChanged(nameof(HasNoTasks));
        OnPropertyChanged(nameof(HasShiftMetrics));
        OnPropertyChanged(nameof(HasNoShiftMetrics));
        OnPropertyChanged(nameof(HasHistoricalClimate));
        OnPropertyChanged(nameof(HasNoHistoricalClimate));
        OnPropertyChanged(nameof(HasClimateHistoryDays));
        OnPropertyChanged(nameof(HasNoClimateHistoryDays));
    }

    private static string FormatDate(DateOnly date, bool includeYear)
    {
        var format = includeYear ? "dddd, d MMMM yyyy" : "dddd, d MMMM";
        var value = date.ToDateTime(TimeOnly.MinValue).ToString(format, RussianCulture);
        // Upper-cases only the first character, the start of the day name; the rest keeps the
        // culture's casing.
        return char.ToUpper(value[0], RussianCulture) + value[1..];
    }
}
