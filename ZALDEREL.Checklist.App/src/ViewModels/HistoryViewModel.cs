/*
 * Shows how many checklist tasks were done on one work date, with separate done/total pairs for
 * the morning, day, closing and scheduled blocks. The user can step back a day, step forward up to
 * today, or pick a date, and each of these paths ends in LoadDateAsync. That method fetches the
 * day, drops tasks that the store settings make unavailable, refills Tasks and the counters, and
 * then raises change notifications for every derived property. Call InitializeAsync before
 * anything else: the first call asks the service for a starting date, and later calls reload the
 * date already selected.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class HistoryViewModel : ObservableObject
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    private readonly ITaskHistoryService _service;
    private readonly IStoreSettingsService _storeSettingsService;

    private DateOnly _selectedWorkDate;
    private int _completedCount;
    private int _totalCount;
    private int _morningCompleted;
    private int _morningTotal;
    private int _dayCompleted;
    private int _dayTotal;
    private int _closingCompleted;
    private int _closingTotal;
    private int _scheduledCompleted;
    private int _scheduledTotal;
    private bool _isInitialized;

    public ObservableCollection<HistoryTaskItemViewModel> Tasks { get; } = [];

    public HistoryViewModel(ITaskHistoryService service, IStoreSettingsService storeSettingsService)
    {
        _service = service;
        _storeSettingsService = storeSettingsService;
        // Yesterday is only a placeholder until InitializeAsync replaces it with the service's
        // starting date. Until then, Tasks stays empty and all counts are zero.
        _selectedWorkDate = DateOnly.FromDateTime(DateTime.Today).AddDays(-1);

        PreviousDayCommand = new AsyncRelayCommand(ShowPreviousDayAsync);
        NextDayCommand = new AsyncRelayCommand(ShowNextDayAsync);
    }

    public ICommand PreviousDayCommand { get; }

    public ICommand NextDayCommand { get; }

    public DateTime SelectedDate => _selectedWorkDate.ToDateTime(TimeOnly.MinValue);

    public DateTime MaximumDate => DateTime.Today;

    /// <summary>
    /// Dates are clamped to today, so this is false once today is shown. For example, if the
    /// selected date is the 10th and today is the 10th, the result is false.
    /// </summary>
    public bool CanGoNext => _selectedWorkDate < DateOnly.FromDateTime(DateTime.Today);

    public bool HasTasks => TotalCount > 0;

    public bool HasNoTasks => !HasTasks;

    public bool ShowScheduledSummary => _scheduledTotal > 0;

    public string DateDisplay => FormatDate(_selectedWorkDate);

    public string ProgressText => $"Выполнено {CompletedCount} из {TotalCount}";

    /// <summary>
    /// The zero check avoids dividing by zero on a day with no tasks. For example, 1 of 3 done
    /// gives 33.33…, which ProgressPercentText rounds to "33%".
    /// </summary>
    public double ProgressPercent => TotalCount == 0 ? 0 : CompletedCount * 100.0 / TotalCount;

    public string ProgressPercentText => $"{Math.Round(ProgressPercent):0}%";

    public string MorningSummary => $"{_morningCompleted}/{_morningTotal}";

    public string DaySummary => $"{_dayCompleted}/{_dayTotal}";

    public string ClosingSummary => $"{_closingCompleted}/{_closingTotal}";

    public string ScheduledSummary => $"{_scheduledCompleted}/{_scheduledTotal}";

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

    public async Task InitializeAsync()
    {
        // On repeat visits the view keeps the user's current date and refreshes its data, instead
        // of jumping back to the starting date.
        if (_isInitialized)
        {
            await LoadDateAsync(_selectedWorkDate);
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var initialDate = await _service.GetInitialDateAsync(today);
        await LoadDateAsync(initialDate);
        // The flag is set only after the load succeeds, so if the service call or the load throws,
        // the next call asks for the starting date again.
        _isInitialized = true;
    }

    public async Task SelectDateAsync(DateTime? selectedDate)
    {
        if (!selectedDate.HasValue)
        {
            return;
        }

        var requestedDate = DateOnly.FromDateTime(selectedDate.Value);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A future date picked in the calendar is clamped to today.
        requestedDate = requestedDate > today ? today : requestedDate;

        // The reload is skipped only for the same date with tasks already shown. A day with no
        // tasks cannot be told apart from one never loaded, so it reloads each time.
        if (requestedDate == _selectedWorkDate && Tasks.Count > 0)
        {
            return;
        }

        await LoadDateAsync(requestedDate);
    }

    private async Task ShowPreviousDayAsync()
    {
        // There is no lower bound, so the user can step back any number of days.
        await LoadDateAsync(_selectedWorkDate.AddDays(-1));
    }

    private async Task ShowNextDayAsync()
    {
        // The command is built without a can-execute check, so this guard is what stops the user
        // from stepping past today.
        if (!CanGoNext)
        {
            return;
        }

        await LoadDateAsync(_selectedWorkDate.AddDays(1));
    }

    private async Task LoadDateAsync(DateOnly workDate)
    {
        var snapshot = await _service.GetDayAsync(workDate);
        var settings = await _storeSettingsService.GetAsync();
        // The counts below are read from this rebuilt snapshot rather than from the one the
        // service returned.
        snapshot = new HistoryDaySnapshot(
            snapshot.WorkDate,
            snapshot.Tasks.Where(task => StoreModuleAvailability.IsAvailable(task, settings)).ToList());
        // The date is stored only after both awaits finish. If either call throws, the previous
        // date and list stay as they were.
        _selectedWorkDate = workDate;

        // The collection is get-only and bound by the view, so it is refilled in place instead of
        // being replaced.
        Tasks.Clear();
        foreach (var task in snapshot.Tasks)
        {
            Tasks.Add(new HistoryTaskItemViewModel(task));
        }

        // These two setters raise their own notifications. The block fields below do not, so any
        // new derived property must be added to the notification list that follows.
        TotalCount = snapshot.TotalCount;
        CompletedCount = snapshot.CompletedCount;
        _morningTotal = snapshot.GetTotal(TaskDayBlock.Morning);
        _morningCompleted = snapshot.GetCompleted(TaskDayBlock.Morning);
        _dayTotal = snapshot.GetTotal(TaskDayBlock.Day);
        _dayCompleted = snapshot.GetCompleted(TaskDayBlock.Day);
        _closingTotal = snapshot.GetTotal(TaskDayBlock.Closing);
        _closingCompleted = snapshot.GetCompleted(TaskDayBlock.Closing);
        _scheduledTotal = snapshot.GetTotal(TaskDayBlock.Scheduled);
        _scheduledCompleted = snapshot.GetCompleted(TaskDayBlock.Scheduled);

        OnPropertyChanged(nameof(SelectedDate));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(DateDisplay));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressPercentText));
        OnPropertyChanged(nameof(MorningSummary));
        OnPropertyChanged(nameof(DaySummary));
        OnPropertyChanged(nameof(ClosingSummary));
        OnPropertyChanged(nameof(ScheduledSummary));
        OnPropertyChanged(nameof(ShowScheduledSummary));
        OnPropertyChanged(nameof(HasTasks));
        OnPropertyChanged(nameof(HasNoTasks));
    }

    private static string FormatDate(DateOnly date)
    {
        var text = date.ToDateTime(TimeOnly.MinValue)
            .ToString("dddd, d MMMM yyyy", RussianCulture);
        // Weekday names in the Russian culture are lowercase, so the first letter is capitalized
        // for display.
        return char.ToUpper(text[0], RussianCulture) + text[1..];
    }
}
