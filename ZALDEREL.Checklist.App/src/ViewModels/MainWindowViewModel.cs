using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Infrastructure.Networking;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>
/// The main window: the pages the current session may open, the switch between employee and owner
/// modes, the owner's store, device and billing dialogs, support and logout. The side bar's items
/// follow the session, the delegated employee mode and the owner mode.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly HistoryViewModel _history;
    private readonly RulesViewModel _rules;
    private readonly TaskManagementViewModel _taskManagement;
    private readonly StoreSettingsViewModel _settings;
    private readonly OwnerStoreMonitoringViewModel _monitoring;
    private readonly ZeroStoreOwnerViewModel _zeroStoreOwner = new();
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IClientAuthenticationService _authentication;
    private readonly IOwnerPinService _ownerPin;
    private readonly IOwnerPinDialogService _ownerPinDialog;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    private readonly StoreDeviceModeCoordinator _modeCoordinator;
    private readonly StoreRuntimeSettingsApplicator _runtimeSettings;
    private readonly IStoreLocationArchiveDialogService _storeLocations;
    private readonly IStoreLocationSelectionDialogService _storeLocationSelection;
    private readonly StoreLocationCreationWorkflow _storeLocationCreation;
    private readonly ICommercialOnboardingDialogService _onboarding;
    private readonly IStoreBootstrapWorkflow _bootstrap;
    private readonly IOwnerBillingDialogService _billing;
    private readonly ICustomerBillingGateway _billingGateway;
    private readonly IClientSupportService _support;
    private readonly TimeProvider _timeProvider;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly MainWindowItem _today, _historyItem, _rulesItem, _monitoringItem, _tasksItem, _settingsItem;
    private readonly MainWindowItem _selectStore, _manageStores, _addStore, _devices, _billingItem, _supportItem;
    private readonly MainWindowItem _enterOwnerMode, _returnToEmployee, _logout;
    private object _currentPage;
    private string _licenseNoticeText = string.Empty;

    public MainWindowViewModel(
        TodayViewModel today,
        HistoryViewModel history,
        RulesViewModel rules,
        TaskManagementViewModel taskManagement,
        StoreSettingsViewModel settings,
        OwnerStoreMonitoringViewModel monitoring,
        IOnlineSessionContext sessionContext,
        IClientAuthenticationService authentication,
        IOwnerPinService ownerPin,
        IOwnerPinDialogService ownerPinDialog,
        IOwnerDelegatedEmployeeModeContext delegatedMode,
        StoreDeviceModeCoordinator modeCoordinator,
        OwnerModeInactivityCoordinator inactivity,
        IStoreDeviceConnectivityCoordinator connectivity,
        StoreRuntimeSettingsApplicator runtimeSettings,
        IStoreLocationArchiveDialogService storeLocations,
        IStoreLocationSelectionDialogService storeLocationSelection,
        StoreLocationCreationWorkflow storeLocationCreation,
        ICommercialOnboardingDialogService onboarding,
        IStoreBootstrapWorkflow bootstrap,
        IStoreDeviceProvisioningDialogService devices,
        IOwnerBillingDialogService billing,
        ICustomerBillingGateway billingGateway,
        IClientSupportService support,
        TimeProvider timeProvider)
    {
        Today = today;
        _history = history;
        _rules = rules;
        _taskManagement = taskManagement;
        _settings = settings;
        _monitoring = monitoring;
        _sessionContext = sessionContext;
        _authentication = authentication;
        _ownerPin = ownerPin;
        _ownerPinDialog = ownerPinDialog;
        _delegatedMode = delegatedMode;
        _modeCoordinator = modeCoordinator;
        _runtimeSettings = runtimeSettings;
        _storeLocations = storeLocations;
        _storeLocationSelection = storeLocationSelection;
        _storeLocationCreation = storeLocationCreation;
        _onboarding = onboarding;
        _bootstrap = bootstrap;
        _billing = billing;
        _billingGateway = billingGateway;
        _support = support;
        _timeProvider = timeProvider;
        _currentPage = today;

        _today = new("Сегодня", new AsyncRelayCommand(() => ShowPageAsync(Today)));
        _historyItem = new("История", new AsyncRelayCommand(() => ShowPageAsync(_history)));
        _rulesItem = new("Правила", new AsyncRelayCommand(() => ShowPageAsync(_rules)));
        _monitoringItem = new("Мониторинг", new AsyncRelayCommand(() => ShowPageAsync(_monitoring)));
        _tasksItem = new("Задачи", new AsyncRelayCommand(() => ShowPageAsync(_taskManagement)));
        _settingsItem = new("Настройки", new AsyncRelayCommand(() => ShowPageAsync(_settings)));
        _selectStore = new(ProductTerminology.Current("Сменить магазин", "Сменить точку"), new AsyncRelayCommand(SelectStoreLocationAsync));
        _manageStores = new("Торговые точки", new AsyncRelayCommand(ManageStoreLocationsAsync));
        _addStore = new("Добавить точку", new AsyncRelayCommand(AddStoreLocationAsync));
        _devices = new("Устройства", new RelayCommand(devices.ShowManagement));
        _billingItem = new("Оплата и подписка", new AsyncRelayCommand(OpenBillingAsync));
        _supportItem = new(support.ButtonText, new AsyncRelayCommand(() => _support.OpenAsync(SupportEntry)));
        _enterOwnerMode = new("Режим владельца", new AsyncRelayCommand(EnterOwnerModeAsync));
        _returnToEmployee = new("Режим сотрудника", new AsyncRelayCommand(ReturnToEmployeeAsync));
        _logout = new("Выйти", new AsyncRelayCommand(LogoutAsync));

        _sessionContext.SessionChanged += (_, _) => OnUiThread(RefreshState);
        _delegatedMode.ModeChanged += (_, _) => OnUiThread(RefreshState);
        _modeCoordinator.ModeChanged += (_, _) => OnUiThread(RefreshState);
        connectivity.StoreDataRefreshed += (_, _) => OnUiThread(() => _ = RefreshTodayFromServerAsync());
        inactivity.OwnerModeLocked += async (_, _) => await ReloadForCurrentLocationAsync();
        // A metric's "fill in" action leads to its row on the today page.
        Today.MetricInputRequested += taskId =>
        {
            CurrentPage = Today;
            Today.HighlightTask(taskId);
        };
        RefreshState();
    }

    public event EventHandler? LogoutRequested;

    public TodayViewModel Today { get; }

    public object CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// The pages the session may open.
    /// </summary>
    public IReadOnlyList<MainWindowItem> NavigationItems { get; private set; } = [];

    /// <summary>
    /// The owner's stores, devices and billing, email verification and support.
    /// </summary>
    public IReadOnlyList<MainWindowItem> SecondaryItems { get; private set; } = [];

    /// <summary>
    /// The mode switch and logout.
    /// </summary>
    public IReadOnlyList<MainWindowItem> ActionItems { get; private set; } = [];

    public string LicenseNoticeText
    {
        get => _licenseNoticeText;
        private set => SetProperty(ref _licenseNoticeText, value);
    }

    /// <summary>
    /// A signed-in owner outside delegated employee mode.
    /// </summary>
    private bool IsOnlineOwner => !_delegatedMode.IsActive
        && _sessionContext.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner };

    /// <summary>
    /// The offline client has no session and works its one local store.
    /// </summary>
    private bool HasStore => _sessionContext.Session is null || _sessionContext.Session.SelectedStoreLocationId is not null;

    /// <summary>
    /// Task management and settings: the same gate as the task editor.
    /// </summary>
    private bool CanAdminister => !_delegatedMode.IsActive && HasStore && AdministrativeAccess.IsAllowed(_ownerPin, _sessionContext);

    private bool CanMonitorStore => IsOnlineOwner && HasStore;

    /// <summary>
    /// Billing and its licence notice belong to the "mirinor" product's organizations.
    /// </summary>
    private bool ShowBilling => IsOnlineOwner && ProductProfiles.Current.Id == "mirinor"
        && _sessionContext.Session!.OrganizationId is not null;

    private SupportEntryPoint SupportEntry => _sessionContext.Session?.PrincipalType == RuntimePrincipalType.UserAccount
        ? SupportEntryPoint.Owner
        : SupportEntryPoint.Employee;

    private DateOnly CurrentWorkDate => DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);

    /// <summary>
    /// The rules page becomes the today page's way to complete the rules task, so it is set before
    /// the first load.
    /// </summary>
    public async Task InitializeAsync(DateOnly workDate)
    {
        Today.SetDailyRulesNavigation(_rulesItem.Command);
        await LoadHomeAsync(workDate);
    }

    /// <summary>
    /// After a sign-in or a mode switch: the new session's store settings are applied, as at
    /// start-up, and the home page is loaded afresh.
    /// </summary>
    public async Task ReloadForCurrentLocationAsync()
    {
        if (_runtimeSettings.CanApplyForCurrentSession)
        {
            var result = await _runtimeSettings.ApplyForCurrentSessionAsync();
            if (!result.Succeeded)
                ClientMessageBox.Show(result.ErrorMessage ?? "Не удалось применить настройки программы.", "Настройки программы", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        await LoadHomeAsync(CurrentWorkDate);
    }

    /// <summary>
    /// A failed read of the billing summary keeps the last notice.
    /// </summary>
    public async Task RefreshLicenseNoticeAsync()
    {
        if (!ShowBilling)
        {
            LicenseNoticeText = string.Empty;
            return;
        }

        try
        {
            var summary = await _billingGateway.SummaryAsync();
            LicenseNoticeText = BillingNoticeText.ArchivedStores(summary.LicenseNotices);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            or JsonException or IOException or CustomerBillingException)
        {
        }
    }

    /// <summary>
    /// Opens the today page on the reminder's date with the task marked. Input not yet saved on the
    /// page keeps it from being reloaded for the same date.
    /// </summary>
    public async Task ShowTodayTaskAsync(DateOnly workDate, Guid taskDefinitionId)
    {
        if (!HasStore)
            return;

        if (Today.WorkDate != workDate || Today.CanRefreshFromServer)
            await Today.LoadAsync(workDate);
        CurrentPage = Today;
        Today.HighlightTask(taskDefinitionId);
    }

    private async Task LoadHomeAsync(DateOnly workDate)
    {
        RefreshState();
        // A signed-in account without a store (a new owner or registrant) starts on the welcome page.
        if (!HasStore)
        {
            CurrentPage = _zeroStoreOwner;
        }
        else
        {
            await Today.LoadAsync(workDate);
            CurrentPage = Today;
        }

        await RefreshLicenseNoticeAsync();
    }

    /// <summary>
    /// A page the session may not open is ignored; each page loads its data before it is shown.
    /// </summary>
    private async Task ShowPageAsync(object page)
    {
        var workDate = CurrentWorkDate;
        switch (page)
        {
            case TodayViewModel when HasStore:
                await Today.LoadAsync(workDate);
                break;
            case HistoryViewModel when HasStore:
                await _history.InitializeAsync();
                break;
            case RulesViewModel when HasStore:
                await _rules.LoadAsync(workDate);
                break;
            case TaskManagementViewModel when CanAdminister:
                await _taskManagement.LoadAsync();
                break;
            case StoreSettingsViewModel when CanAdminister:
                await _settings.LoadAsync();
                break;
            case OwnerStoreMonitoringViewModel when CanMonitorStore:
                await _monitoring.InitializeAsync(workDate);
                break;
            default:
                return;
        }

        CurrentPage = page;
    }

    /// <summary>
    /// Without a session, owner mode is the unlocked owner PIN of this computer.
    /// </summary>
    private async Task EnterOwnerModeAsync()
    {
        if (_sessionContext.Session is null)
        {
            if (await _ownerPinDialog.EnsureAdministrativeAccessAsync())
                RefreshState();
            return;
        }

        var result = await _modeCoordinator.EnterOnlineOwnerAsync();
        if (!result.Succeeded)
        {
            ShowModeSwitchFailure(result);
            return;
        }

        await ReloadForCurrentLocationAsync();
    }

    private async Task ReturnToEmployeeAsync()
    {
        if (_sessionContext.Session is null)
        {
            _ownerPin.Lock();
            await LoadHomeAsync(CurrentWorkDate);
            return;
        }

        var result = await _modeCoordinator.ReturnOnlineOwnerToEmployeeAsync();
        if (!result.Succeeded)
        {
            ShowModeSwitchFailure(result);
            return;
        }

        await ReloadForCurrentLocationAsync();
        // The computer works for the store it is bound to, which may not be the one the owner had open.
        if (result.ReturnedToDifferentStore)
        {
            ClientMessageBox.Show(
                ProductTerminology.Current(
                    $"Компьютер вернулся к работе своего магазина «{result.StoreDeviceResult?.Device?.StoreLocationName}».",
                    $"Компьютер вернулся к работе своей точки «{result.StoreDeviceResult?.Device?.StoreLocationName}»."),
                ProductProfiles.Current.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private static void ShowModeSwitchFailure(ClientModeSwitchResult result)
    {
        // A cancelled or wrong PIN and a cancelled sign-in need no message.
        var message = result.Status switch
        {
            ClientModeSwitchStatus.MissingStoreLocation => ProductTerminology.Current(
                "Сначала выберите магазин.",
                "Сначала выберите точку."),
            ClientModeSwitchStatus.DelegatedStoreUnavailable => ProductTerminology.Current(
                $"Не удалось загрузить данные магазина «{result.PreviousOwnerLocationName}». Проверьте подключение к интернету.",
                $"Не удалось загрузить данные точки «{result.PreviousOwnerLocationName}». Проверьте подключение к интернету."),
            ClientModeSwitchStatus.RequiresStoreDeviceActivation => ProductTerminology.Current(
                "Этот компьютер не подключён к магазину. Подключите его кодом из раздела «Устройства».",
                "Этот компьютер не подключён к точке. Подключите его кодом из раздела «Устройства»."),
            ClientModeSwitchStatus.StoreDeviceUnavailable => result.StoreDeviceResult?.Message
                ?? "Не удалось открыть рабочее место этого компьютера. Повторите попытку позже.",
            ClientModeSwitchStatus.InvalidCurrentMode => "Переключение режима сейчас недоступно.",
            _ => null
        };
        if (message is not null)
            ClientMessageBox.Show(message, ProductProfiles.Current.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task SelectStoreLocationAsync()
    {
        if (!IsOnlineOwner || _sessionContext.Session is not { } session)
            return;

        var selected = await _storeLocationSelection.SelectAsync(session.StoreLocations, session.SelectedStoreLocationId);
        if (selected is null || selected == session.SelectedStoreLocationId)
            return;

        var result = await _authentication.SelectLocationAsync(selected.Value);
        if (!result.IsAuthenticated)
        {
            ClientMessageBox.Show(
                result.Message ?? "Не удалось выбрать торговую точку.",
                ProductProfiles.Current.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // A failed or cancelled load has already been shown by the bootstrap workflow.
        await _bootstrap.EnsureCurrentStoreAsync();
        await ReloadForCurrentLocationAsync();
    }

    /// <summary>
    /// A registrant without an organization sets up the organization and its first store through
    /// onboarding; an owner adds a store through the creation workflow.
    /// </summary>
    private async Task AddStoreLocationAsync()
    {
        if (_sessionContext.Session?.IsVerifiedMirinorRegistrant == true)
        {
            if (await _onboarding.CreateFirstStoreAsync() is null)
                return;
            await _bootstrap.EnsureCurrentStoreAsync();
        }
        else if (!IsOnlineOwner || !await _storeLocationCreation.RunAsync())
        {
            return;
        }

        await ReloadForCurrentLocationAsync();
    }

    private async Task ManageStoreLocationsAsync()
    {
        _storeLocations.ShowManagement();
        // Archiving can take away the open store, so the home page follows the session.
        await ReloadForCurrentLocationAsync();
    }

    private async Task OpenBillingAsync()
    {
        _billing.Show();
        await RefreshLicenseNoticeAsync();
    }


    private async Task LogoutAsync()
    {
        if (ClientMessageBox.Show(
                "Выйти из аккаунта?",
                ProductProfiles.Current.Name,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        _ownerPin.Lock();
        if (_delegatedMode.IsActive)
            _delegatedMode.Exit();
        await _authentication.LogoutAsync();
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reloads the today page after the server refreshed the store's data, unless the page holds
    /// input not yet saved.
    /// </summary>
    private async Task RefreshTodayFromServerAsync()
    {
        if (ReferenceEquals(CurrentPage, Today) && Today.CanRefreshFromServer)
            await Today.LoadAsync(Today.WorkDate);
    }

    /// <summary>
    /// Rebuilds the side bar for the session and mode; a page the session may no longer open gives
    /// way to the home page.
    /// </summary>
    private void RefreshState()
    {
        var session = _sessionContext.Session;
        var pageAllowed = CurrentPage switch
        {
            TaskManagementViewModel or StoreSettingsViewModel => CanAdminister,
            OwnerStoreMonitoringViewModel => CanMonitorStore,
            ZeroStoreOwnerViewModel => !HasStore,
            _ => HasStore
        };
        if (!pageAllowed)
            CurrentPage = HasStore ? Today : _zeroStoreOwner;

        NavigationItems = Items(
            (_today, HasStore),
            (_historyItem, HasStore),
            (_rulesItem, HasStore),
            (_monitoringItem, CanMonitorStore),
            (_tasksItem, CanAdminister),
            (_settingsItem, CanAdminister));
        SecondaryItems = Items(
            (_selectStore, IsOnlineOwner && session!.StoreLocations.Count > 1),
            (_manageStores, IsOnlineOwner),
            // An owner adds a store; a verified registrant without an organization sets up the first one.
            (_addStore, IsOnlineOwner || session?.IsVerifiedMirinorRegistrant == true),
            (_devices, CanMonitorStore),
            (_billingItem, ShowBilling),
            (_supportItem, _support.IsVisible(SupportEntry)));
        ActionItems = Items(
            (_enterOwnerMode, session is null ? !_ownerPin.IsAdministrativeSessionUnlocked : _modeCoordinator.CanEnterOnlineOwner),
            (_returnToEmployee, session is null ? _ownerPin.IsAdministrativeSessionUnlocked : _modeCoordinator.CanReturnToEmployee),
            (_logout, session?.PrincipalType == RuntimePrincipalType.UserAccount));
        OnPropertyChanged(nameof(NavigationItems));
        OnPropertyChanged(nameof(SecondaryItems));
        OnPropertyChanged(nameof(ActionItems));
    }

    private static IReadOnlyList<MainWindowItem> Items(params (MainWindowItem Item, bool Shown)[] items) =>
        items.Where(entry => entry.Shown).Select(entry => entry.Item).ToList();

    private void OnUiThread(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.BeginInvoke(action);
    }
}
