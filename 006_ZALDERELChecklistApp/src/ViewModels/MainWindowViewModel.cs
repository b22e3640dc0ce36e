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
/// modes, the owner's store, device and billing dialogs, support and logout. Pages and flags follow
/// the session, the delegated employee mode and the owner mode.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private static readonly TimeSpan LicenseNoticeRefreshInterval = TimeSpan.FromMinutes(1);

    private readonly IOnlineSessionContext _sessionContext;
    private readonly IClientAuthenticationService _authentication;
    private readonly IOwnerPinService _ownerPin;
    private readonly IOwnerPinDialogService _ownerPinDialog;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    private readonly StoreDeviceModeCoordinator _modeCoordinator;
    private readonly IStoreDeviceConnectivityCoordinator _connectivity;
    private readonly StoreRuntimeSettingsApplicator _runtimeSettings;
    private readonly IStoreLocationArchiveDialogService _storeLocations;
    private readonly IStoreLocationSelectionDialogService _storeLocationSelection;
    private readonly StoreLocationCreationWorkflow _storeLocationCreation;
    private readonly ICommercialOnboardingDialogService _onboarding;
    private readonly IStoreBootstrapWorkflow _bootstrap;
    private readonly IStoreDeviceProvisioningDialogService _devices;
    private readonly IOwnerBillingDialogService _billing;
    private readonly ICustomerBillingGateway _billingGateway;
    private readonly IOwnerAccountSecurityDialogService _accountSecurity;
    private readonly IClientSupportService _support;
    private readonly TimeProvider _timeProvider;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private object _currentPage;
    private string _statusMessage = string.Empty;
    private string _licenseNoticeText = string.Empty;
    private DateTimeOffset? _licenseNoticeRefreshedAtUtc;
    private bool _isRefreshingLicenseNotice;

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
        IStoreLocationCreationDialogService storeLocationCreation,
        IOwnerStoreLocationManagementService storeLocationManagement,
        ICommercialOnboardingDialogService onboarding,
        IStoreBootstrapWorkflow bootstrap,
        IStoreDeviceProvisioningDialogService devices,
        IOwnerBillingDialogService billing,
        ICustomerBillingGateway billingGateway,
        IOwnerAccountSecurityDialogService accountSecurity,
        IClientSupportService support,
        TimeProvider timeProvider)
    {
        Today = today;
        History = history;
        Rules = rules;
        TaskManagement = taskManagement;
        Settings = settings;
        Monitoring = monitoring;
        _sessionContext = sessionContext;
        _authentication = authentication;
        _ownerPin = ownerPin;
        _ownerPinDialog = ownerPinDialog;
        _delegatedMode = delegatedMode;
        _modeCoordinator = modeCoordinator;
        _connectivity = connectivity;
        _runtimeSettings = runtimeSettings;
        _storeLocations = storeLocations;
        _storeLocationSelection = storeLocationSelection;
        _storeLocationCreation = new StoreLocationCreationWorkflow(authentication, storeLocationManagement, storeLocationCreation, bootstrap);
        _onboarding = onboarding;
        _bootstrap = bootstrap;
        _devices = devices;
        _billing = billing;
        _billingGateway = billingGateway;
        _accountSecurity = accountSecurity;
        _support = support;
        _timeProvider = timeProvider;
        _currentPage = today;

        ShowTodayCommand = new AsyncRelayCommand(() => ShowPageAsync(Today));
        ShowHistoryCommand = new AsyncRelayCommand(() => ShowPageAsync(History));
        ShowRulesCommand = new AsyncRelayCommand(() => ShowPageAsync(Rules));
        ShowTaskManagementCommand = new AsyncRelayCommand(() => ShowPageAsync(TaskManagement));
        ShowSettingsCommand = new AsyncRelayCommand(() => ShowPageAsync(Settings));
        ShowMonitoringCommand = new AsyncRelayCommand(() => ShowPageAsync(Monitoring));
        EnterOwnerModeCommand = new AsyncRelayCommand(EnterOwnerModeAsync);
        ReturnToEmployeeCommand = new AsyncRelayCommand(ReturnToEmployeeAsync);
        SelectStoreLocationCommand = new AsyncRelayCommand(SelectStoreLocationAsync);
        AddStoreLocationCommand = new AsyncRelayCommand(AddStoreLocationAsync);
        ManageStoreLocationsCommand = new AsyncRelayCommand(ManageStoreLocationsAsync);
        ManageDevicesCommand = new RelayCommand(() => _devices.ShowManagement());
        OpenBillingCommand = new AsyncRelayCommand(OpenBillingAsync);
        VerifyEmailCommand = new AsyncRelayCommand(VerifyEmailAsync);
        SupportCommand = new AsyncRelayCommand(() => _support.OpenAsync(SupportEntry));
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);

        _sessionContext.SessionChanged += (_, _) => OnUiThread(RefreshState);
        _delegatedMode.ModeChanged += (_, _) => OnUiThread(RefreshState);
        _modeCoordinator.ModeChanged += (_, _) => OnUiThread(RefreshState);
        _connectivity.StatusChanged += (_, _) => OnUiThread(() => OnPropertyChanged(nameof(ConnectivityText)));
        _connectivity.StoreDataRefreshed += (_, _) => OnUiThread(() => _ = RefreshTodayFromServerAsync());
        inactivity.OwnerModeLocked += async (_, _) =>
        {
            await ReloadForCurrentLocationAsync();
            StatusMessage = "Режим владельца завершён после бездействия.";
        };
        // A metric's "fill in" action leads to its row on the today page.
        Today.MetricInputRequested += taskId =>
        {
            CurrentPage = Today;
            Today.HighlightTask(taskId);
        };
    }

    public event EventHandler? LogoutRequested;

    public TodayViewModel Today { get; }
    public HistoryViewModel History { get; }
    public RulesViewModel Rules { get; }
    public TaskManagementViewModel TaskManagement { get; }
    public StoreSettingsViewModel Settings { get; }
    public OwnerStoreMonitoringViewModel Monitoring { get; }
    public ZeroStoreOwnerViewModel ZeroStoreOwner { get; } = new();

    public object CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public ICommand ShowTodayCommand { get; }
    public ICommand ShowHistoryCommand { get; }
    public ICommand ShowRulesCommand { get; }
    public ICommand ShowTaskManagementCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowMonitoringCommand { get; }
    public ICommand EnterOwnerModeCommand { get; }
    public ICommand ReturnToEmployeeCommand { get; }
    public ICommand SelectStoreLocationCommand { get; }
    public ICommand AddStoreLocationCommand { get; }
    public ICommand ManageStoreLocationsCommand { get; }
    public ICommand ManageDevicesCommand { get; }
    public ICommand OpenBillingCommand { get; }
    public ICommand VerifyEmailCommand { get; }
    public ICommand SupportCommand { get; }
    public ICommand LogoutCommand { get; }

    /// <summary>
    /// A signed-in owner outside delegated employee mode.
    /// </summary>
    public bool IsOnlineOwner => !_delegatedMode.IsActive
        && _sessionContext.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner };

    /// <summary>
    /// The offline client has no session and works its one local store.
    /// </summary>
    public bool HasStore => _sessionContext.Session is null || _sessionContext.Session.SelectedStoreLocationId is not null;

    /// <summary>
    /// Task management and settings: the same gate as the task editor.
    /// </summary>
    public bool CanAdminister => !_delegatedMode.IsActive && HasStore && AdministrativeAccess.IsAllowed(_ownerPin, _sessionContext);

    public bool CanMonitorStore => IsOnlineOwner && HasStore;

    /// <summary>
    /// Without a session, owner mode is the unlocked owner PIN of this computer.
    /// </summary>
    public bool CanEnterOwnerMode => _sessionContext.Session is null
        ? !_ownerPin.IsAdministrativeSessionUnlocked
        : _modeCoordinator.CanEnterOnlineOwner;

    public bool CanReturnToEmployee => _sessionContext.Session is null
        ? _ownerPin.IsAdministrativeSessionUnlocked
        : _modeCoordinator.CanReturnToEmployee;

    public bool CanSelectStoreLocation => IsOnlineOwner && _sessionContext.Session!.StoreLocations.Count > 1;

    /// <summary>
    /// An owner adds a store; a verified registrant without an organization sets up the first one.
    /// </summary>
    public bool CanAddStoreLocation => IsOnlineOwner || _sessionContext.Session?.IsVerifiedMirinorRegistrant == true;

    public bool CanManageStores => IsOnlineOwner;

    public bool CanManageDevices => CanMonitorStore;

    /// <summary>
    /// Billing and its licence notice belong to the "mirinor" product's organizations.
    /// </summary>
    public bool ShowBilling => IsOnlineOwner && ProductProfiles.Current.Id == "mirinor"
        && _sessionContext.Session!.OrganizationId is not null;

    public bool ShowEmailVerification => _sessionContext.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmailVerifiedAtUtc: null, Email: not null };

    public bool CanLogout => _sessionContext.Session?.PrincipalType == RuntimePrincipalType.UserAccount;

    public bool ShowSupport => _support.IsVisible(SupportEntry);

    public string SupportButtonText => _support.ButtonText;

    public string StoreLocationName => _sessionContext.Session is { } session
        ? session.SelectedStoreLocation?.Name ?? string.Empty
        : ProductTerminology.Current("Локальный магазин", "Локальная точка");

    public string OrganizationName => _sessionContext.Session?.OrganizationName ?? string.Empty;

    /// <summary>
    /// Only a store device synchronizes, so other sessions show no connection state.
    /// </summary>
    public string ConnectivityText => _sessionContext.Session?.PrincipalType != RuntimePrincipalType.StoreDevice
        ? string.Empty
        : _connectivity.Current switch
        {
            { Status: StoreConnectivityStatus.Online } => "В сети",
            { Status: StoreConnectivityStatus.Offline } => "Нет связи с сервером",
            { Status: StoreConnectivityStatus.Syncing } => "Синхронизация…",
            { Status: StoreConnectivityStatus.PendingChanges } snapshot => $"Ожидают отправки: {snapshot.PendingCount}",
            { Status: StoreConnectivityStatus.SyncProblem } => "Есть ошибки синхронизации",
            { Status: StoreConnectivityStatus.Restricted } => "Синхронизация недоступна: нужен повторный вход",
            _ => string.Empty
        };

    public string LicenseNoticeText
    {
        get => _licenseNoticeText;
        private set
        {
            if (SetProperty(ref _licenseNoticeText, value))
                OnPropertyChanged(nameof(HasLicenseNotice));
        }
    }

    public bool HasLicenseNotice => LicenseNoticeText.Length > 0;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;

    public string VersionText => ApplicationVersionInfo.PublicDisplayText;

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
        Today.SetDailyRulesNavigation(ShowRulesCommand);
        await LoadHomeAsync(workDate);
    }

    /// <summary>
    /// After a sign-in or a mode switch: the new session's store settings are applied, as at
    /// start-up, and the home page is loaded afresh.
    /// </summary>
    public async Task ReloadForCurrentLocationAsync()
    {
        StatusMessage = string.Empty;
        if (_runtimeSettings.CanApplyForCurrentSession)
        {
            var result = await _runtimeSettings.ApplyForCurrentSessionAsync();
            if (!result.Succeeded)
                StatusMessage = result.ErrorMessage ?? "Не удалось применить настройки программы.";
        }

        await LoadHomeAsync(CurrentWorkDate);
    }

    /// <summary>
    /// Reads the billing summary at most once a minute; a failed read keeps the last notice.
    /// </summary>
    public async Task RefreshLicenseNoticeAsync()
    {
        if (!ShowBilling)
        {
            LicenseNoticeText = string.Empty;
            return;
        }

        var now = _timeProvider.GetUtcNow();
        if (_isRefreshingLicenseNotice || now - _licenseNoticeRefreshedAtUtc < LicenseNoticeRefreshInterval)
            return;

        _isRefreshingLicenseNotice = true;
        try
        {
            var summary = await _billingGateway.SummaryAsync();
            LicenseNoticeText = BillingNoticeText.ArchivedStores(summary.LicenseNotices);
            _licenseNoticeRefreshedAtUtc = now;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            or JsonException or IOException or CustomerBillingException)
        {
        }
        finally
        {
            _isRefreshingLicenseNotice = false;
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
            CurrentPage = ZeroStoreOwner;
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
                await History.InitializeAsync();
                break;
            case RulesViewModel when HasStore:
                await Rules.LoadAsync(workDate);
                break;
            case TaskManagementViewModel when CanAdminister:
                await TaskManagement.LoadAsync();
                break;
            case StoreSettingsViewModel when CanAdminister:
                await Settings.LoadAsync();
                break;
            case OwnerStoreMonitoringViewModel when CanMonitorStore:
                await Monitoring.InitializeAsync(workDate);
                break;
            default:
                return;
        }

        CurrentPage = page;
    }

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
            StatusMessage = ProductTerminology.Current(
                $"Компьютер вернулся к работе своего магазина «{StoreLocationName}».",
                $"Компьютер вернулся к работе своей точки «{StoreLocationName}».");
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
        if (!CanSelectStoreLocation || _sessionContext.Session is not { } session)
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
        else if (!CanAddStoreLocation || !await _storeLocationCreation.RunAsync())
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
        _licenseNoticeRefreshedAtUtc = null;
        await RefreshLicenseNoticeAsync();
    }

    private async Task VerifyEmailAsync()
    {
        await _accountSecurity.ShowEmailVerificationAsync();
        // The session learns of the verification only from the server.
        await _authentication.RefreshAsync();
        RefreshState();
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
    /// Every flag is raised again, and a page the session may no longer open gives way to the home
    /// page.
    /// </summary>
    private void RefreshState()
    {
        var pageAllowed = CurrentPage switch
        {
            TaskManagementViewModel or StoreSettingsViewModel => CanAdminister,
            OwnerStoreMonitoringViewModel => CanMonitorStore,
            ZeroStoreOwnerViewModel => !HasStore,
            _ => HasStore
        };
        if (!pageAllowed)
            CurrentPage = HasStore ? Today : ZeroStoreOwner;
        OnPropertyChanged(string.Empty);
    }

    private void OnUiThread(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.BeginInvoke(action);
    }
}
