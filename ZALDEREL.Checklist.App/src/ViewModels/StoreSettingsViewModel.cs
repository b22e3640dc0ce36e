/*
 * Loads the store settings for a user with owner access, exposes the autostart, tray and module
 * flags for editing, and saves them with rollback on failure. LoadAsync has to run before
 * SaveAsync, because it fills the snapshot in _loadedSettings, and SaveAsync does nothing while
 * that snapshot is null or owner access is missing. A save builds proposed settings from the bound
 * properties plus the snapshot's identity and timestamps. If autostart or tray changed, the
 * runtime service applies them before the store is written. Any failure resets the fields from the
 * snapshot and tries to write the previous values back.
 */
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class StoreSettingsViewModel : ObservableObject
{
    private readonly IStoreSettingsService _settingsService;
    private readonly IStoreRuntimeSettingsService _runtimeSettings;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IOwnerDelegatedEmployeeModeContext? delegatedMode;
    private readonly IOwnerPinService? _ownerPin;
    private readonly Func<Task> _refreshToday;
    /// <summary>
    /// Last loaded or saved settings, held as a separate instance, with null blocking saves; it is
    /// the baseline for change detection and rollback.
    /// </summary>
    private StoreSettings? _loadedSettings;
    private bool _autostartEnabled;
    private bool _trayEnabled;
    private bool _forbidPreviousDayCompletion;
    private bool _dailyTasksModuleEnabled;
    private bool _climateModuleEnabled;
    private bool _internalTasksModuleEnabled;
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private string _storeLocationName = string.Empty;

    /// <summary>
    /// Without ownerPin only a signed-in user account with the owner role gets access, and without
    /// delegatedMode delegated mode counts as inactive; refreshToday is awaited after each
    /// successful save.
    /// </summary>
    public StoreSettingsViewModel(
        IStoreSettingsService settingsService,
        IStoreRuntimeSettingsService runtimeSettings,
        IOnlineSessionContext sessionContext,
        OwnerPinSettingsViewModel ownerPinSettings,
        Func<Task> refreshToday,
        IOwnerDelegatedEmployeeModeContext? delegatedMode = null,
        IOwnerPinService? ownerPin = null)
    {
        _settingsService = settingsService;
        _runtimeSettings = runtimeSettings;
        _sessionContext = sessionContext;
        OwnerPinSettings = ownerPinSettings;
        _refreshToday = refreshToday;
        this.delegatedMode = delegatedMode;
        _ownerPin = ownerPin;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
    }

    public ICommand SaveCommand { get; }
    public OwnerPinSettingsViewModel OwnerPinSettings { get; }
    /// <summary>
    /// False whenever delegated employee mode is active. Otherwise true for a signed-in user with
    /// the owner role, or for a local PIN session (a store device, or no session at all) when a PIN
    /// service was given and administrative access is allowed.
    /// </summary>
    public bool HasOwnerAccess => delegatedMode?.IsActive != true && ((_sessionContext.Session?.PrincipalType == RuntimePrincipalType.UserAccount && _sessionContext.Session.EmployeeRole == EmployeeRole.Owner) || (_ownerPin is not null && _sessionContext.Session?.PrincipalType != RuntimePrincipalType.UserAccount && AdministrativeAccess.IsAllowed(_ownerPin, _sessionContext)));
    public string StoreLocationName { get => _storeLocationName; private set => SetProperty(ref _storeLocationName, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    /// <summary>
    /// Setters are public for two-way binding, and values reach the store only through SaveCommand.
    /// </summary>
    public bool AutostartEnabled { get => _autostartEnabled; set => SetProperty(ref _autostartEnabled, value); }
    public bool TrayEnabled { get => _trayEnabled; set => SetProperty(ref _trayEnabled, value); }
    public bool ForbidPreviousDayCompletion { get => _forbidPreviousDayCompletion; set => SetProperty(ref _forbidPreviousDayCompletion, value); }
    public bool DailyTasksModuleEnabled { get => _dailyTasksModuleEnabled; set => SetProperty(ref _dailyTasksModuleEnabled, value); }
    public bool ClimateModuleEnabled { get => _climateModuleEnabled; set => SetProperty(ref _climateModuleEnabled, value); }
    public bool InternalTasksModuleEnabled { get => _internalTasksModuleEnabled; set => SetProperty(ref _internalTasksModuleEnabled, value); }

    public async Task LoadAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // The PIN settings are loaded in every case, before the access check, so they refresh even
        // when access is denied.
        await OwnerPinSettings.LoadAsync();
        if (!HasOwnerAccess)
        {
            // Clearing the snapshot makes SaveAsync a no-op until a later load succeeds with
            // access.
            _loadedSettings = null;
            return;
        }

        var settings = await _settingsService.GetAsync();
        _loadedSettings = Clone(settings);
        ApplyFields(settings);
        // Falls back to a fixed local store name when there is no session or no selected location.
        StoreLocationName = _sessionContext.Session?.SelectedStoreLocation?.Name ?? "Локальная торговая точка";
        // HasOwnerAccess is computed and has no setter, so bindings are told about it here.
        OnPropertyChanged(nameof(HasOwnerAccess));
    }

    internal async Task SaveAsync()
    {
        if (!HasOwnerAccess || _loadedSettings is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // A separate copy, so the rollback values stay as loaded.
        var previous = Clone(_loadedSettings);
        var proposed = BuildSettings(previous);
        // Example: the snapshot has autostart off and the user ticks it, so the runtime service
        // applies it before the store update; changing only ClimateModuleEnabled skips this step.
        var runtimeBehaviorChanged = RuntimeBehaviorChanged(previous, proposed);
        if (runtimeBehaviorChanged)
        {
            var appliedWindowsSettings = await _runtimeSettings.ApplyAsync(proposed);
            if (!appliedWindowsSettings.Succeeded)
            {
                // The store has not been written yet, so only the bound fields are reset; the
                // service's message is shown, or a generic one if it gave none.
                ApplyFields(previous);
                ErrorMessage = appliedWindowsSettings.ErrorMessage ?? "Не удалось применить настройки Windows.";
                return;
            }
        }

        try
        {
            await _settingsService.UpdateAsync(proposed);
            // Moves the baseline forward so the next save compares against what was just stored.
            _loadedSettings = Clone(proposed);
            StatusMessage = "Настройки сохранены";
            // The refresh runs inside the try, so an exception from it goes through the same
            // rollback as a failed update.
            await _refreshToday();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ApplyFields(previous);
            // Best-effort write-back of the previous values; any exception here is dropped so the
            // runtime rollback and the error message still happen.
            try { await _settingsService.UpdateAsync(previous); } catch { }
            if (runtimeBehaviorChanged)
            {
                // Runtime settings are reverted only when this call applied new ones.
                await _runtimeSettings.ApplyAsync(previous);
            }
            // Validation exceptions show their own message; every other exception shows a generic
            // text.
            ErrorMessage = exception is ChecklistValidationException
                ? exception.Message
                : "Не удалось сохранить настройки программы.";
        }
    }

    /// <summary>
    /// Editable flags come from the bound properties; the location id and both timestamps are
    /// carried over unchanged from the basis.
    /// </summary>
    private StoreSettings BuildSettings(StoreSettings basis) => new()
    {
        StoreLocationId = basis.StoreLocationId,
        AutostartEnabled = AutostartEnabled,
        TrayEnabled = TrayEnabled,
        ForbidPreviousDayCompletion = ForbidPreviousDayCompletion,
        DailyTasksModuleEnabled = DailyTasksModuleEnabled,
        ClimateModuleEnabled = ClimateModuleEnabled,
        InternalTasksModuleEnabled = InternalTasksModuleEnabled,
        CreatedAtUtc = basis.CreatedAtUtc,
        UpdatedAtUtc = basis.UpdatedAtUtc
    };

    private void ApplyFields(StoreSettings settings)
    {
        AutostartEnabled = settings.AutostartEnabled;
        TrayEnabled = settings.TrayEnabled;
        ForbidPreviousDayCompletion = settings.ForbidPreviousDayCompletion;
        DailyTasksModuleEnabled = settings.DailyTasksModuleEnabled;
        ClimateModuleEnabled = settings.ClimateModuleEnabled;
        InternalTasksModuleEnabled = settings.InternalTasksModuleEnabled;
    }

    /// <summary>
    /// Only autostart and tray need the runtime service, and the module and previous-day flags are
    /// only stored.
    /// </summary>
    private static bool RuntimeBehaviorChanged(StoreSettings previous, StoreSettings proposed) =>
        previous.AutostartEnabled != proposed.AutostartEnabled || previous.TrayEnabled != proposed.TrayEnabled;

    /// <summary>
    /// Copies all nine properties into a new instance, so later edits to one object leave the other
    /// as it was.
    /// </summary>
    private static StoreSettings Clone(StoreSettings value) => new()
    {
        StoreLocationId = value.StoreLocationId,
        AutostartEnabled = value.AutostartEnabled,
        TrayEnabled = value.TrayEnabled,
        ForbidPreviousDayCompletion = value.ForbidPreviousDayCompletion,
        DailyTasksModuleEnabled = value.DailyTasksModuleEnabled,
        ClimateModuleEnabled = value.ClimateModuleEnabled,
        InternalTasksModuleEnabled = value.InternalTasksModuleEnabled,
        CreatedAtUtc = value.CreatedAtUtc,
        UpdatedAtUtc = value.UpdatedAtUtc
    };
}
