/*
 * Builds the client's dependency-injection container. Its one extension method reads the backend
 * address, the support bot URL and the diagnostic limits from environment variables and an
 * optional IConfiguration, then registers the client's services, nearly all as singletons. Whether
 * a backend address was supplied decides which location and employee contexts are registered;
 * every other branch-free registration is added in both modes. Many concrete types are registered
 * once and then exposed under one or more interfaces through factories that resolve the concrete
 * registration, so those interfaces share a single instance. Private helpers build the option
 * objects, clamping configured integers into fixed ranges and falling back to defaults when a key
 * is absent or not an integer.
 */
using System;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZALDEREL.Checklist.App.Branding;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Diagnostics;
using ZALDEREL.Checklist.Infrastructure.Networking;
using ZALDEREL.Checklist.Infrastructure.Persistence;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;
using ZALDEREL.Checklist.Infrastructure.Security;

namespace ZALDEREL.Checklist.App.DependencyInjection;

/// <summary>
/// Static holder for the AddChecklistClient extension method and the helpers that turn
/// configuration values into option objects at registration time.
/// </summary>
public static class ClientServiceRegistration
{
    /// <summary>
    /// Configuration key for the backend address, consulted only when the backend address
    /// environment variable is unset or whitespace.
    /// </summary>
    public const string BackendBaseAddressConfigurationKey = "Backend:BaseAddress";

    /// <summary>
    /// Address used when neither source supplies one; the options built from it are marked as not
    /// configured, which selects the offline branch below.
    /// </summary>
    private static readonly Uri DefaultBackendBaseAddress = new("https://localhost:7248");

    /// <summary>
    /// Registers every client service and returns the same collection for chaining. Configuration
    /// may be null; each reader below then behaves as if the key were missing. Values from the
    /// environment and configuration are read once, here, so later changes to them are not seen by
    /// the built container.
    /// </summary>
    public static IServiceCollection AddChecklistClient(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        // Built first because its address and IsConfigured flag feed the retry options, the
        // runtime options, the mode branch and the HttpClient. This throws
        // InvalidOperationException when a supplied address is not an absolute URI.
        var backendOptions = CreateBackendClientOptions(configuration);
        var currentProduct = ProductProfiles.Current;
        // Notification services are keyed by the current product's id, which is read once into
        // currentProduct and reused below.
        ClientNotificationFoundation.AddClientNotificationFoundation(services, currentProduct.Id);
        // Lookup order is the product-prefixed environment variable, then the product's own
        // support key, then the shared Support:PublicBotUrl key. The shared key is read only for
        // the "mirinor" product. Whitespace counts as unset at every step.
        var publicSupportUrl = Environment.GetEnvironmentVariable(currentProduct.EnvironmentPrefix + "_TELEGRAM_SUPPORT_URL");
        if (string.IsNullOrWhiteSpace(publicSupportUrl))
            publicSupportUrl = configuration?["Support:Products:" + currentProduct.Support.ConfigurationKey + ":PublicBotUrl"];
        if (string.IsNullOrWhiteSpace(publicSupportUrl) && currentProduct.Id == "mirinor")
            publicSupportUrl = configuration?["Support:PublicBotUrl"];
        services.AddSingleton(backendOptions);
        // If none of the three lookups above yields a non-whitespace value, the options are
        // created with whatever the last lookup returned, possibly null.
        services.AddSingleton(new ClientSupportOptions(publicSupportUrl));
        // Resolved eagerly from the product id, the OS user name, the backend address and two
        // environment variables, so the resulting retry options are fixed for the container's
        // lifetime.
        services.AddSingleton<StoreBootstrapRetryOptions>(LongWaitRetryDiagnosticOptions.Resolve(
            currentProduct.Id,
            Environment.UserName,
            backendOptions.BaseAddress,
            Environment.GetEnvironmentVariable("MIRINOR_TASK_CRASH_REPRO"),
            Environment.GetEnvironmentVariable("MIRINOR_SCENARIO_C_LONG_WAIT")));
        services.AddSingleton<INetworkDiagnosticLog, RotatingNetworkDiagnosticLog>();
        services.AddSingleton(CreateTechnicalDiagnosticQueueOptions(configuration));
        // Built by factory so the queue receives the registered TimeProvider, which is the
        // owner-delegated wrapper below rather than the plain system clock, together with the
        // options instance registered just above.
        services.AddSingleton(provider => new BoundedTechnicalDiagnosticQueue(
            provider.GetRequiredService<TimeProvider>(),
            options: provider.GetRequiredService<TechnicalDiagnosticQueueOptions>()));
        // Forwards to the concrete registration so code using the interface and code using
        // BoundedTechnicalDiagnosticQueue share one queue.
        services.AddSingleton<ITechnicalDiagnosticQueue>(provider => provider.GetRequiredService<BoundedTechnicalDiagnosticQueue>());
        services.AddSingleton<ClientUpdateTelemetryState>();
        services.AddSingleton<IUpdateTelemetryState>(provider => provider.GetRequiredService<ClientUpdateTelemetryState>());
        // Carries only whether a backend address was configured, letting consumers tell online
        // from offline mode without reading BackendClientOptions.
        services.AddSingleton(new ClientRuntimeOptions(backendOptions.IsConfigured));
        // The session context starts scoped to the default location id; in online mode it also
        // serves as the location and employee context.
        services.AddSingleton<IOnlineSessionContext>(_ => new OnlineSessionContext(DefaultOrganizationScope.DefaultNovorossiyskLocationId));
        services.AddSingleton<OwnerDelegatedEmployeeModeContext>();
        services.AddSingleton<IOwnerDelegatedEmployeeModeContext>(provider =>
            provider.GetRequiredService<OwnerDelegatedEmployeeModeContext>());
        // Every service that resolves TimeProvider gets this wrapper around the system clock, tied
        // to the delegated employee mode context; that includes the database, backup service,
        // diagnostic queue, telemetry coordinator and inactivity coordinator.
        services.AddSingleton<TimeProvider>(provider => new OwnerDelegatedStoreTimeProvider(
            TimeProvider.System,
            provider.GetRequiredService<IOwnerDelegatedEmployeeModeContext>()));

        // Online mode: owner PIN checks go through the HTTP gateway with a DPAPI-backed verifier
        // store, and the current location and employee come from the mutable session context.
        if (backendOptions.IsConfigured)
        {
            services.AddSingleton<IOrganizationOwnerPinGateway, HttpOrganizationOwnerPinGateway>();
            services.AddSingleton<ISecureOrganizationOwnerPinVerifierStore, DpapiOrganizationOwnerPinVerifierStore>();
            // Both contexts resolve to the IOnlineSessionContext singleton, so a location or
            // employee set on the session is what these interfaces report.
            services.AddSingleton<ICurrentLocationContext>(provider => provider.GetRequiredService<IOnlineSessionContext>());
            services.AddSingleton<ICurrentEmployeeContext>(provider => provider.GetRequiredService<IOnlineSessionContext>());
        }
        else
        {
            // Offline mode pins the location to the default id and the employee to null. The PIN
            // gateway and verifier store are not registered in this branch.
            services.AddSingleton<ICurrentLocationContext>(_ =>
                new FixedCurrentLocationContext(DefaultOrganizationScope.DefaultNovorossiyskLocationId));
            services.AddSingleton<ICurrentEmployeeContext>(_ =>
                new FixedCurrentEmployeeContext(null));
        }

        // Created by factory so the database is stamped by the registered TimeProvider.
        services.AddSingleton<SqliteChecklistDatabase>(provider => new SqliteChecklistDatabase(
            timeProvider: provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IOrganizationRepository, SqliteOrganizationRepository>();
        services.AddSingleton<IStoreLocationRepository, SqliteStoreLocationRepository>();
        services.AddSingleton<IEmployeeRepository, SqliteEmployeeRepository>();
        services.AddSingleton<IEmployeeStoreLocationRepository, SqliteEmployeeStoreLocationRepository>();
        services.AddSingleton<ITaskDefinitionRepository, SqliteTaskDefinitionRepository>();
        services.AddSingleton<IStoreInternalTaskRepository, SqliteStoreInternalTaskRepository>();
        services.AddSingleton<ITaskExecutionRepository, SqliteTaskExecutionRepository>();
        services.AddSingleton<IOneTimeTaskLifecycleRepository, SqliteOneTimeTaskLifecycleRepository>();
        services.AddSingleton<ITemperatureHumidityReadingRepository, SqliteTemperatureHumidityReadingRepository>();
        services.AddSingleton<SqliteTaskHistorySnapshotRepository>();
        // Forwards to the concrete repository registered above, so both service types resolve to
        // one instance.
        services.AddSingleton<ITaskHistorySnapshotRepository>(provider =>
            provider.GetRequiredService<SqliteTaskHistorySnapshotRepository>());
        services.AddSingleton<IDailyRuleRepository, SqliteDailyRuleRepository>();
        services.AddSingleton<IStoreSettingsRepository, SqliteStoreSettingsRepository>();
        services.AddSingleton<IServerRevisionProvider, SqliteServerRevisionProvider>();
        services.AddSingleton<ISecuritySettingsRepository, SqliteSecuritySettingsRepository>();
        services.AddSingleton<IApplicationDatabaseInitializer, SqliteApplicationDatabaseInitializer>();
        // Backup targets the path exposed by the database singleton, so resolving the backup
        // service also creates the database if it does not exist yet.
        services.AddSingleton<IDatabaseBackupService>(provider => new SqliteDatabaseBackupService(
            provider.GetRequiredService<SqliteChecklistDatabase>().DatabasePath,
            timeProvider: provider.GetRequiredService<TimeProvider>()));

        services.AddSingleton<IApplicationSettingsStore, JsonApplicationSettingsStore>();
        services.AddSingleton<IBrandCacheStore, VersionedBrandCacheStore>();
        services.AddSingleton<ThemeRegistry>();
        // Theme registry and theme service follow the same pattern: one concrete singleton, with
        // its interface forwarding to it.
        services.AddSingleton<IThemeRegistry>(provider => provider.GetRequiredService<ThemeRegistry>());
        services.AddSingleton<ThemeService>();
        services.AddSingleton<IThemeService>(provider => provider.GetRequiredService<ThemeService>());
        services.AddSingleton<BrandService>();
        services.AddSingleton<IBrandService>(provider => provider.GetRequiredService<BrandService>());
        // BrandService is reachable as itself, as IBrandService and as IBrandProfileSink, all one
        // instance, so a profile pushed through the sink is what the brand service then holds.
        services.AddSingleton<IBrandProfileSink>(provider => provider.GetRequiredService<BrandService>());
        // Автозапуск относится к текущему Windows-пользователю. Запись реестра отделена от ViewModel и App.
        services.AddSingleton<IWindowsStartupService>(_ =>
            new WindowsStartupService(Environment.ProcessPath));
        // Runtime settings service and its applicator are both singletons; the applicator is
        // registered by its concrete type only.
        services.AddSingleton<IStoreRuntimeSettingsService, StoreRuntimeSettingsService>();
        services.AddSingleton<StoreRuntimeSettingsApplicator>();

        // Network-backed services are registered for every mode so Owner mode can show
        // the same local service diagnostics. Offline mode still keeps them unused.
        services.AddSingleton(provider => new HttpClient
        {
            BaseAddress = provider.GetRequiredService<BackendClientOptions>().BaseAddress,
            // Таймаут задаётся выполняющей операцией, чтобы успешное длинное скачивание
            // установщика или резервной копии не прерывалось глобальным лимитом авторизации.
            Timeout = Timeout.InfiniteTimeSpan
        });
        // From here the network-backed gateways, secure stores and authentication services are
        // registered whatever the mode.
        services.AddSingleton<IBackendAvailabilityService, HttpBackendAvailabilityService>();
        services.AddSingleton<IClientAuthenticationGateway, HttpClientAuthenticationGateway>();
        services.AddSingleton<IClientSupportGateway, HttpClientSupportGateway>();
        services.AddSingleton<ICommercialOnboardingGateway, HttpCommercialOnboardingGateway>();
        services.AddSingleton<IClientOwnerAccountSecurityGateway, HttpClientOwnerAccountSecurityGateway>();
        services.AddSingleton<IInitialOwnerSetupService, HttpInitialOwnerSetupService>();
        // Refresh session, store device binding and owner PIN verifier stores are DPAPI-backed
        // types, so their persisted data belongs to the Windows side of the client.
        services.AddSingleton<ISecureRefreshSessionStore, DpapiSecureRefreshSessionStore>();
        services.AddSingleton<IStoreDeviceGateway, HttpStoreDeviceGateway>();
        services.AddSingleton<IStoreDeviceProvisioningGateway, HttpStoreDeviceProvisioningGateway>();
        services.AddSingleton<IOwnerStoreDeviceProvisioningService, OwnerStoreDeviceProvisioningService>();
        services.AddSingleton<IStoreLocationManagementGateway, HttpStoreLocationManagementGateway>();
        services.AddSingleton<ICustomerBillingGateway, HttpCustomerBillingGateway>();
        services.AddSingleton<IOwnerStoreLocationManagementService, OwnerStoreLocationManagementService>();
        services.AddSingleton<ISecureStoreDeviceBindingStore, DpapiSecureStoreDeviceBindingStore>();
        services.AddSingleton<ILocalStoreDeviceIdentityProvider, SqliteLocalStoreDeviceIdentityProvider>();
        services.AddSingleton<IStoreDeviceOfflineAccessPolicy, StoreDeviceOfflineAccessPolicy>();
        services.AddSingleton<ClientAuthenticationService>();
        services.AddSingleton<IClientAuthenticationService>(provider =>
            provider.GetRequiredService<ClientAuthenticationService>());
        services.AddSingleton<IClientOwnerAccountSecurityService, ClientOwnerAccountSecurityService>();
        services.AddSingleton<IStoreDeviceAuthenticationService, StoreDeviceAuthenticationService>();
        services.AddSingleton<IAccessTokenProvider, RuntimeAccessTokenProvider>();
        services.AddSingleton<IInstallationIdentityStore, FileInstallationIdentityStore>();
        services.AddSingleton<IInstallationTelemetryTransport, HttpInstallationTelemetryTransport>();
        services.AddSingleton(CreateInstallationTelemetryOptions(configuration));
        // Built by factory because it also needs ApplicationVersionInfo.Version, a plain value
        // rather than a service, alongside nine resolved dependencies.
        services.AddSingleton(provider => new InstallationTelemetryCoordinator(
            provider.GetRequiredService<IInstallationIdentityStore>(),
            provider.GetRequiredService<IInstallationTelemetryTransport>(),
            provider.GetRequiredService<IOnlineSessionContext>(),
            provider.GetRequiredService<ISecureStoreDeviceBindingStore>(),
            provider.GetRequiredService<IStoreDeviceAuthenticationService>(),
            provider.GetRequiredService<IClientAuthenticationService>(),
            ApplicationVersionInfo.Version,
            provider.GetRequiredService<InstallationTelemetryOptions>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<IClientTechnicalSnapshotSource>()));
        // Registered as a hosted service, so the host starts and stops the worker; nothing in this
        // method resolves it directly.
        services.AddHostedService<InstallationTelemetryWorker>();

        services.AddSingleton<IStoreBootstrapGateway, HttpStoreBootstrapGateway>();
        services.AddSingleton<ILocalStoreBootstrapApplier, SqliteStoreBootstrapApplier>();
        services.AddSingleton<IRevokedStoreDeviceWorkspace, RevokedStoreDeviceWorkspace>();
        // Bootstrap chain: HTTP gateway, SQLite applier, revoked-device workspace, and the service
        // that uses them.
        services.AddSingleton<IStoreBootstrapService, StoreBootstrapService>();
        // One outbox repository instance is exposed both as the outbox used for sync and as the
        // diagnostic source that reports on it.
        services.AddSingleton<SqliteStoreSyncOutboxRepository>();
        services.AddSingleton<IStoreSyncOutboxRepository>(provider =>
            provider.GetRequiredService<SqliteStoreSyncOutboxRepository>());
        services.AddSingleton<IStoreSyncDiagnosticSource>(provider =>
            provider.GetRequiredService<SqliteStoreSyncOutboxRepository>());
        services.AddSingleton<IStoreSyncGateway, HttpStoreSyncGateway>();
        services.AddSingleton<OwnerDelegatedEmployeeOperations>();
        services.AddSingleton<IOwnerDelegatedEmployeeOperations>(provider =>
            provider.GetRequiredService<OwnerDelegatedEmployeeOperations>());
        // StoreDeviceSyncService is available only under its own concrete type; the interface
        // IStoreDeviceSyncService is bound to the connectivity coordinator instead.
        services.AddSingleton<StoreDeviceSyncService>();
        services.AddSingleton<StoreDeviceConnectivityCoordinator>();
        services.AddSingleton<IStoreDeviceConnectivityCoordinator>(provider =>
            provider.GetRequiredService<StoreDeviceConnectivityCoordinator>());
        // Consumers asking for IStoreDeviceSyncService receive the
        // StoreDeviceConnectivityCoordinator singleton, the same instance returned for
        // IStoreDeviceConnectivityCoordinator.
        services.AddSingleton<IStoreDeviceSyncService>(provider =>
            provider.GetRequiredService<StoreDeviceConnectivityCoordinator>());
        services.AddSingleton<ClientTechnicalSnapshotSource>();
        // Forwards to the concrete snapshot source, which the telemetry coordinator factory above
        // also resolves through this interface.
        services.AddSingleton<IClientTechnicalSnapshotSource>(provider =>
            provider.GetRequiredService<ClientTechnicalSnapshotSource>());
        services.AddSingleton<IAdministrativeSyncDispatcher, AdministrativeSyncDispatcher>();
        // The only transient here besides the hosted worker: each resolution creates a new handler
        // instance, unlike the surrounding singletons.
        services.AddTransient<AuthenticatedBackendHttpHandler>();

        services.AddSingleton<IStoreTaskCompletionPolicy, StoreTaskCompletionPolicy>();
        services.AddSingleton<IOneTimeTaskLifecycleService, OneTimeTaskLifecycleService>();
        services.AddSingleton<ITodayChecklistService, TodayChecklistService>();
        services.AddSingleton<IClimateMonitoringService, ClimateMonitoringService>();
        services.AddSingleton<ITimedTaskStateService, TimedTaskStateService>();
        services.AddSingleton<ITaskHistoryService, TaskHistoryService>();
        services.AddSingleton<IOwnerStoreMonitoringService, OwnerStoreMonitoringService>();
        services.AddSingleton<ITaskManagementService, TaskManagementService>();
        services.AddSingleton<OwnerPinService>();
        // OwnerPinService is shared through its interface; the settings and task management view
        // models below take that same instance.
        services.AddSingleton<IOwnerPinService>(provider => provider.GetRequiredService<OwnerPinService>());
        services.AddSingleton<IServicePinResetService, ServicePinResetService>();
        services.AddSingleton<IDailyRulesService, DailyRulesService>();
        services.AddSingleton<IStoreSettingsService, StoreSettingsService>();
        services.AddSingleton<IStoreInternalTaskService, StoreInternalTaskService>();
        services.AddSingleton<IApplicationAdministrationService, ApplicationAdministrationService>();
        services.AddSingleton<ITaskReminderScheduler, LocalTaskReminderScheduler>();

        services.AddSingleton<IOwnerPinDialogService, OwnerPinDialogService>();
        services.AddSingleton<StoreDeviceModeCoordinator>();
        // Inactivity timing uses the Default options instance, with no configuration override.
        services.AddSingleton(OwnerModeInactivityOptions.Default);
        services.AddSingleton<IOwnerModeSessionController, StoreDeviceOwnerModeSessionController>();
        services.AddSingleton<IOwnerModeWindowCloser, OwnerModeWindowCloser>();
        // Built by factory to pass the registered TimeProvider, so inactivity is measured on the
        // same clock as the rest of the client.
        services.AddSingleton(provider => new OwnerModeInactivityCoordinator(
            provider.GetRequiredService<IOwnerModeSessionController>(),
            provider.GetRequiredService<IOwnerModeWindowCloser>(),
            provider.GetRequiredService<OwnerModeInactivityOptions>(),
            provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IDailyRulesEditorDialogService, DailyRulesEditorDialogService>();
        services.AddSingleton<ITaskEditorDialogService, TaskEditorDialogService>();
        services.AddSingleton<IStoreInternalTaskDialogService, StoreInternalTaskDialogService>();
        services.AddSingleton<ITaskNoteDialogService, TaskNoteDialogService>();
        services.AddSingleton<ITaskReminderDialogService, TaskReminderDialogService>();
        services.AddSingleton<IReminderChecklistNavigator, ReminderChecklistNavigator>();
        services.AddSingleton<ILoginDialogService, LoginDialogService>();
        services.AddSingleton<IOwnerAccountSecurityDialogService, OwnerAccountSecurityDialogService>();
        services.AddSingleton<IStoreDeviceActivationDialogService, StoreDeviceActivationDialogService>();
        services.AddSingleton<IStoreLocationSelectionDialogService, StoreLocationSelectionDialogService>();
        services.AddSingleton<IStoreDeviceProvisioningDialogService, StoreDeviceProvisioningDialogService>();
        services.AddSingleton<IStoreLocationCreationDialogService, StoreLocationCreationDialogService>();
        services.AddSingleton<StoreLocationCreationWorkflow>();
        services.AddSingleton<IStoreLocationArchiveDialogService, StoreLocationArchiveDialogService>();
        services.AddSingleton<IOwnerBillingDialogService, OwnerBillingDialogService>();
        services.AddSingleton<IStoreLimitDialogService, StoreLimitDialogService>();
        // The store limit dialog view is resolved through an interface, so services depending on
        // it receive the single registered view instance.
        services.AddSingleton<IStoreLimitDialogView, StoreLimitDialogView>();
        // Support is sent by email for "mirinor" and through Telegram for every other product.
        // Only the Telegram path is the one fed by the bot URL resolved above.
        if (ProductProfiles.Current.Id == "mirinor")
        {
            services.AddSingleton<IClientSupportService, EmailSupportService>();
        }
        else
        {
            services.AddSingleton<IClientSupportService, TelegramSupportService>();
        }
        services.AddSingleton<ICommercialOnboardingDialogService, CommercialOnboardingDialogService>();
        // Online authentication and store bootstrap workflows are singletons shared by the view
        // models registered after them.
        services.AddSingleton<IOnlineAuthenticationWorkflow, OnlineAuthenticationWorkflow>();
        services.AddSingleton<IStoreBootstrapWorkflow, StoreBootstrapWorkflow>();
        services.AddSingleton<TodayViewModel>();
        services.AddSingleton<OwnerStoreMonitoringViewModel>();
        services.AddSingleton<RulesViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<OwnerPinSettingsViewModel>();
        // Built by factory because one argument is a delegate. When invoked, it resolves
        // TodayViewModel and reloads it for the local date read from the registered TimeProvider
        // at that moment; for example, a call made just after local midnight loads the new day.
        // Resolving lazily also means TodayViewModel is not required when this view model is
        // created.
        services.AddSingleton(provider => new StoreSettingsViewModel(
            provider.GetRequiredService<IStoreSettingsService>(),
            provider.GetRequiredService<IStoreRuntimeSettingsService>(),
            provider.GetRequiredService<IOnlineSessionContext>(),
            provider.GetRequiredService<OwnerPinSettingsViewModel>(),
            () => provider.GetRequiredService<TodayViewModel>()
                .LoadAsync(DateOnly.FromDateTime(provider.GetRequiredService<TimeProvider>()
                    .GetLocalNow().DateTime)),
            provider.GetRequiredService<IOwnerDelegatedEmployeeModeContext>(),
            provider.GetRequiredService<IOwnerPinService>()));
        // Same delayed reload delegate as for store settings, so edits made through task
        // management refresh the today view for the current local date.
        services.AddSingleton(provider => new TaskManagementViewModel(
            provider.GetRequiredService<ITaskManagementService>(),
            provider.GetRequiredService<ITaskEditorDialogService>(),
            provider.GetRequiredService<IOnlineSessionContext>(),
            () => provider.GetRequiredService<TodayViewModel>()
                .LoadAsync(DateOnly.FromDateTime(provider.GetRequiredService<TimeProvider>()
                    .GetLocalNow().DateTime)),
            provider.GetRequiredService<IOwnerDelegatedEmployeeModeContext>(),
            provider.GetRequiredService<IOwnerPinService>()));
        services.AddSingleton<MainWindowViewModel>();
        // The main window is created with its view model already assigned as DataContext, which
        // also builds MainWindowViewModel and its dependencies.
        services.AddSingleton(provider => new MainWindow { DataContext = provider.GetRequiredService<MainWindowViewModel>() });
        // Resolving the WPF Window base type yields the same MainWindow singleton.
        services.AddSingleton<System.Windows.Window>(provider => provider.GetRequiredService<MainWindow>());
        // Reminder coordinator is registered by concrete type only.
        services.AddSingleton<LocalReminderCoordinator>();
        return services;
    }

    /// <summary>
    /// The environment variable wins over configuration, and a whitespace value counts as unset at
    /// both steps. With neither set, the default address is returned with isConfigured false. A
    /// supplied value that is not an absolute URI, for example a relative path such as "/api",
    /// throws instead of falling back, so a mistyped address stops startup rather than silently
    /// running offline.
    /// </summary>
    private static BackendClientOptions CreateBackendClientOptions(IConfiguration? configuration)
    {
        var configuredAddress = Environment.GetEnvironmentVariable(BackendClientOptions.BaseAddressEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(configuredAddress))
        {
            configuredAddress = configuration?[BackendBaseAddressConfigurationKey];
        }
        if (string.IsNullOrWhiteSpace(configuredAddress))
        {
            return new BackendClientOptions(DefaultBackendBaseAddress, isConfigured: false);
        }
        if (!Uri.TryCreate(configuredAddress, UriKind.Absolute, out var backendBaseAddress))
        {
            throw new InvalidOperationException("Некорректный адрес сервера приложения.");
        }

        return new BackendClientOptions(backendBaseAddress, isConfigured: true);
    }

    /// <summary>
    /// Each interval is read through ReadBoundedInt: heartbeat 5 to 1440 minutes (default 15),
    /// retry 1 to 60 minutes (default 5), request timeout 2 to 30 seconds (default 5), local poll
    /// 10 to 300 seconds (default 30). For example, HeartbeatMinutes "2" becomes 5 minutes, while a
    /// missing or non-numeric value gives 15.
    /// </summary>
    private static InstallationTelemetryOptions CreateInstallationTelemetryOptions(IConfiguration? configuration)
    {
        return new InstallationTelemetryOptions
        {
            SuccessInterval = TimeSpan.FromMinutes(ReadBoundedInt(configuration, "TechnicalTelemetry:HeartbeatMinutes", 15, 5, 1440)),
            RetryInterval = TimeSpan.FromMinutes(ReadBoundedInt(configuration, "TechnicalTelemetry:RetryMinutes", 5, 1, 60)),
            RequestTimeout = TimeSpan.FromSeconds(ReadBoundedInt(configuration, "TechnicalTelemetry:RequestTimeoutSeconds", 5, 2, 30)),
            LocalPollInterval = TimeSpan.FromSeconds(ReadBoundedInt(
                configuration,
                "TechnicalTelemetry:LocalPollSeconds",
                30,
                10,
                300))
        };
    }

    /// <summary>
    /// Event count is 16 to 1024 (default 128), retention 1 to 30 days (default 7), file size 16 to
    /// 1024 KiB (default 256) and deduplication 10 to 3600 seconds (default 60). The KiB value is
    /// multiplied by 1024L, so MaximumLocalFileKiB "2048" clamps to 1024 and yields 1048576 bytes
    /// as a long.
    /// </summary>
    private static TechnicalDiagnosticQueueOptions CreateTechnicalDiagnosticQueueOptions(IConfiguration? configuration)
    {
        // Ключи намеренно невидимы в интерфейсе: проверяют защиту диска, но не становятся
        // пользовательской настройкой конфиденциального журнала. Границы запрещают отключить удержание.
        return new TechnicalDiagnosticQueueOptions
        {
            MaximumEvents = ReadBoundedInt(configuration, "TechnicalTelemetry:MaximumLocalEvents", 128, 16, 1024),
            Retention = TimeSpan.FromDays(ReadBoundedInt(configuration, "TechnicalTelemetry:LocalRetentionDays", 7, 1, 30)),
            MaximumFileBytes = ReadBoundedInt(configuration, "TechnicalTelemetry:MaximumLocalFileKiB", 256, 16, 1024) * 1024L,
            DeduplicationWindow = TimeSpan.FromSeconds(ReadBoundedInt(configuration, "TechnicalTelemetry:DeduplicationSeconds", 60, 10, 3600))
        };
    }

    /// <summary>
    /// A null configuration, a missing key or a non-integer string returns the fallback unclamped.
    /// A parsed value is clamped, so "-5" with minimum 16 gives 16. A number too large for int
    /// fails parsing and returns the fallback, not the maximum; "99999999999" therefore gives the
    /// default.
    /// </summary>
    private static int ReadBoundedInt(
        IConfiguration? configuration,
        string key,
        int fallback,
        int minimum,
        int maximum)
        => int.TryParse(configuration?[key], out var value)
            ? Math.Clamp(value, minimum, maximum)
            : fallback;
}
