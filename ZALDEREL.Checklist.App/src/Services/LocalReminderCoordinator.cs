/*
 * Raises local task reminders on the dispatcher. A timer, 15 seconds unless given, and each
 * task-state change in the today view model trigger a check. A check moves the view to today's
 * date if needed, refreshes timed states and filters today's tasks by store module availability.
 * The scheduler then decides which reminder dialog to close or show, and dialog actions go back to
 * the scheduler and may open the task. Checks are skipped for event-host user accounts, after
 * disposal, and while another check runs.
 */
using System.Windows.Threading;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Services;

public sealed class LocalReminderCoordinator : IDisposable
{
    private readonly ITodayChecklistService _checklistService;
    private readonly ITaskReminderScheduler _scheduler;
    private readonly ITaskReminderDialogService _dialogService;
    private readonly TodayViewModel _todayViewModel;
    private readonly IReminderChecklistNavigator _navigator;
    private readonly IStoreSettingsService _storeSettingsService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly TimeProvider _timeProvider;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set for the length of a check; a trigger arriving meanwhile is dropped, not queued.
    /// </summary>
    private bool _isChecking;
    private bool _isDisposed;

    public LocalReminderCoordinator(
        ITodayChecklistService checklistService,
        ITaskReminderScheduler scheduler,
        ITaskReminderDialogService dialogService,
        TodayViewModel todayViewModel,
        IReminderChecklistNavigator navigator,
        IStoreSettingsService storeSettingsService,
        IOnlineSessionContext sessionContext,
        TimeProvider? timeProvider = null,
        TimeSpan? checkInterval = null)
    {
        _checklistService = checklistService;
        _scheduler = scheduler;
        _dialogService = dialogService;
        _todayViewModel = todayViewModel;
        _navigator = navigator;
        _storeSettingsService = storeSettingsService;
        _sessionContext = sessionContext;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _timer = new DispatcherTimer
        {
            Interval = checkInterval ?? TimeSpan.FromSeconds(15)
        };
        _timer.Tick += Timer_Tick;
        // This is subscribed here rather than in Start, so task-state changes run checks even
        // while the timer is stopped; only Dispose removes the handler.
        _todayViewModel.TaskStateChanged += TodayViewModel_TaskStateChanged;
    }

    public void Start()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(LocalReminderCoordinator));
        }

        // A disallowed session stops the timer and clears any shown reminder instead of leaving an
        // earlier run active.
        if (!EmployeeRemindersAreAllowed())
        {
            Stop();
            return;
        }

        _timer.Start();
        // Runs one check at once rather than waiting for the first tick; the task is not awaited,
        // and CheckAsync captures its own exceptions.
        _ = CheckAsync();
    }

    public void Stop()
    {
        if (_isDisposed)
        {
            return;
        }

        _timer.Stop();
        _dialogService.CloseActive();
        _scheduler.Reset();
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _timer.Stop();
        _todayViewModel.TaskStateChanged -= TodayViewModel_TaskStateChanged;
        _dialogService.CloseActive();
        _scheduler.Reset();
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        await CheckAsync();
    }

    private async void TodayViewModel_TaskStateChanged(object? sender, EventArgs e)
    {
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        if (_isDisposed || _isChecking)
        {
            return;
        }

        if (!EmployeeRemindersAreAllowed())
        {
            return;
        }

        _isChecking = true;
        try
        {
            DateOnly today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
            // When the local date has moved past the view's WorkDate, as after midnight, the
            // navigator reloads today before timed states refresh.
            if (_todayViewModel.WorkDate != today)
            {
                await _navigator.RefreshTodayAsync(today);
            }
            _todayViewModel.RefreshTimedStates();

            TodayChecklistSnapshot snapshot = await _checklistService.GetForDateAsync(today);
            StoreSettings storeSettings = await _storeSettingsService.GetAsync();
            // Tasks whose store module is unavailable under current settings are removed before
            // evaluation, so they never produce a reminder.
            snapshot = snapshot with
            {
                Tasks = snapshot.Tasks
                    .Where(task => StoreModuleAvailability.IsAvailable(task, storeSettings))
                    .ToList()
            };
            TaskReminderEvaluation evaluation = _scheduler.Evaluate(snapshot);

            if (evaluation.TaskToClose is Guid taskToClose)
            {
                _dialogService.Close(taskToClose);
            }

            if (evaluation.Notification is not null)
            {
                Guid taskDefinitionId = evaluation.Notification.TaskDefinitionId;
                _dialogService.Show(
                    evaluation.Notification,
                    action => HandleReminderAction(taskDefinitionId, action));
            }
        }
        catch (Exception exception)
        {
            // Failures are recorded and swallowed because checks run from async void handlers,
            // where an escaping exception would reach the dispatcher.
            SafeClientDiagnostics.Capture(exception, "LocalReminderCoordinator.CheckAsync");
        }
        finally
        {
            _isChecking = false;
        }
    }

    internal Task CheckNowAsync()
    {
        return CheckAsync();
    }

    private bool EmployeeRemindersAreAllowed()
    {
        OnlineSession? session = _sessionContext.Session;
        // A null session allows reminders. Only a user-account principal with the EventHost role
        // is excluded; the same role under another principal type is still allowed.
        return !(session?.PrincipalType == RuntimePrincipalType.UserAccount
                 && session.EmployeeRole == EmployeeRole.EventHost);
    }

    private void HandleReminderAction(Guid taskDefinitionId, TaskReminderAction action)
    {
        // The scheduler settles the active reminder for every action; only OpenChecklist also
        // starts navigation, which is not awaited.
        _scheduler.CompleteActiveReminder(taskDefinitionId, action);

        if (action == TaskReminderAction.OpenChecklist)
        {
            _ = OpenChecklistAsync(taskDefinitionId);
        }
    }

    private async Task OpenChecklistAsync(Guid taskDefinitionId)
    {
        // The date is taken when the action happens and can differ from the date of the check that
        // showed the reminder.
        DateOnly today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        await _navigator.OpenTaskAsync(today, taskDefinitionId);
    }
}
