/*
 * Builds an owner's monitoring snapshot for one work date from the store settings, that day's task
 * history and, only when the climate module is enabled, climate readings. GetDayAsync first throws
 * unless the session is an owner user account with a selected store location. It then loads the
 * settings, which decide both which tasks are kept and whether any climate call is made.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class OwnerStoreMonitoringService : IOwnerStoreMonitoringService
{
    private readonly ITaskHistoryService _history;
    private readonly IClimateMonitoringService _climate;
    private readonly IStoreSettingsService _storeSettings;
    private readonly IOnlineSessionContext _sessionContext;

    public OwnerStoreMonitoringService(
        ITaskHistoryService history,
        IClimateMonitoringService climate,
        IStoreSettingsService storeSettings,
        IOnlineSessionContext sessionContext)
    {
        _history = history;
        _climate = climate;
        _storeSettings = storeSettings;
        _sessionContext = sessionContext;
    }

    public async Task<OwnerStoreDayMonitoringSnapshot> GetDayAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        EnsureOwnerSession();
        var settings = await _storeSettings.GetAsync(cancellationToken);
        var history = await _history.GetDayAsync(workDate, cancellationToken);
        // Tasks are filtered through StoreModuleAvailability against the settings loaded above, so
        // the snapshot's history holds only the visible ones.
        var visibleTasks = history.Tasks
            .Where(task => StoreModuleAvailability.IsAvailable(task, settings))
            .ToList();
        // With the climate module disabled, neither climate call is made: the latest reading is
        // null, the history is empty, and the disabled flag is passed into the snapshot.
        var latestClimate = settings.ClimateModuleEnabled
            ? await _climate.GetLatestAsync(cancellationToken)
            : null;
        var climateHistory = settings.ClimateModuleEnabled
            ? await _climate.GetHistoryAsync(
                workDate,
                4,
                cancellationToken)
            : Array.Empty<OwnerClimateHistoryDay>();
        return new OwnerStoreDayMonitoringSnapshot(
            workDate,
            new HistoryDaySnapshot(workDate, visibleTasks),
            latestClimate,
            settings.ClimateModuleEnabled)
            {
                ClimateHistory = climateHistory
            };
    }

    private void EnsureOwnerSession()
    {
        var session = _sessionContext.Session;
        if (session is not
            {
                PrincipalType: RuntimePrincipalType.UserAccount,
                EmployeeRole: Domain.Enums.EmployeeRole.Owner,
                SelectedStoreLocationId: not null
            })
        {
            // Failure is thrown rather than returned as a status, so callers receive a
            // ChecklistValidationException instead of an empty snapshot.
            throw new ChecklistValidationException("Мониторинг торговой точки доступен только владельцу.");
        }
    }
}
