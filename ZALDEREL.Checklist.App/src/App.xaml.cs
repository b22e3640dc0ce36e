/*
 * Boots the WPF client by installing crash capture, keeping a single running instance and building
 * a generic host whose service provider supplies the components, then runs update, database,
 * sign-in, backup and settings steps before showing the main window and starting background
 * coordinators. The fields keep those coordinators so that exit, session-ending, session-lock and
 * logout handlers can reach them. Each field stays null until startup reaches it, hence the
 * null-conditional calls elsewhere. Logout hides the window, signs in again, reloads and restarts
 * reminders and connectivity. Exit tears things down and stops the host last.
 */
using System.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Infrastructure.Persistence;
using ZALDEREL.Checklist.App.DependencyInjection;
using ZALDEREL.Checklist.App.Branding;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Infrastructure.Diagnostics;
using ZALDEREL.Checklist.Infrastructure.Networking;
using ZALDEREL.Checklist.Infrastructure.Updates;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Presentation;

namespace ZALDEREL.Checklist.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Started near the end of OnStartup, stopped when logout begins and started again after a
    /// successful new sign-in.
    /// </summary>
    private LocalReminderCoordinator? _reminderCoordinator;
    private IStoreDeviceConnectivityCoordinator? _connectivityCoordinator;
    private IStoreRuntimeSettingsService? _runtimeSettingsService;
    private SingleInstanceCoordinator? _singleInstanceCoordinator;
    private OwnerModeInactivityCoordinator? _ownerModeInactivityCoordinator;
    private IHost? _host;
    /// <summary>
    /// Set for the whole logout handler so that a second LogoutRequested, raised while the first is
    /// still awaiting sign-in, is ignored.
    /// </summary>
    private bool _isHandlingLogout;
    /// <summary>
    /// Created as the last startup step and disposed first in OnExit.
    /// </summary>
    private ClientUpdateService? _updates;

    /// <summary>
    /// The whole body sits inside try, so failures after any await still land in the catch blocks.
    /// A DatabaseMigrationException gets its own dialog, and any other exception is captured and
    /// ends the process with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Diagnostics come up before anything else so that failures in later steps, host
            // building included, can be captured by the general catch.
            SafeClientDiagnostics.Initialize();
            // Unobserved task exceptions are only recorded; they show nothing and do not end the
            // process.
            TaskScheduler.UnobservedTaskException += static (_, args) =>
                SafeClientDiagnostics.Capture(args.Exception, "TaskScheduler.UnobservedTaskException");

            base.OnStartup(e);
            // The profile-specific window chrome is set up before any window is created.
            if (ProductProfiles.Current.Id == "mirinor")
            {
                MirinorWindowChrome.Initialize();
            }
            // Unsubscribed again in OnExit. The handler goes through Dispatcher.Invoke, so it
            // works whichever thread raises the event.
            SafeClientDiagnostics.CommandFailed += ShowCommandFailure;
            DispatcherUnhandledException += static (_, args) =>
            {
                SafeClientDiagnostics.Capture(args.Exception, "DispatcherUnhandledException");
                // Marking the exception handled stops WPF's default crash; the handler then shows
                // its own message and shuts down with exit code 1.
                args.Handled = true;
                ClientMessageBox.Show(
                    "Возникла ошибка приложения. Диагностика сохранена. Программа будет закрыта; откройте её снова для проверки сохранённого состояния.",
                    ProductProfiles.Current.Name,
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                Current.Shutdown(1);
            };
            // Only records the failure, since this event cannot keep the process alive. A
            // non-Exception payload is not recorded.
            AppDomain.CurrentDomain.UnhandledException += static (_, args) =>
            {
                if (args.ExceptionObject is Exception exception)
                {
                    SafeClientDiagnostics.Capture(exception, "AppDomainUnhandledException");
                }
            };
            _singleInstanceCoordinator = new SingleInstanceCoordinator();
            // A second instance exits before the host is built, so it starts no services, database
            // work or coordinators.
            if (!_singleInstanceCoordinator.IsPrimaryInstance)
            {
                Shutdown();
                return;
            }

            // Using the executable's folder as content root makes configuration resolve the same
            // way whatever the working directory is.
            _host = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((context, services) =>
                {
                    services.AddChecklistClient(context.Configuration);
                })
                .Build();

            await _host.StartAsync();

            IServiceProvider services = _host.Services;
            // The technical queue comes from the container, so it can only be wired in after the
            // host has started.
            SafeClientDiagnostics.ConfigureTechnicalQueue(
                services.GetRequiredService<ITechnicalDiagnosticQueue>());
            // Runs before brand and database initialization, so an unfinished update stops startup
            // before either runs.
            if (UpdateInstallBarrier.NeedsRecovery())
            {
                ClientMessageBox.Show(
                    "Предыдущее обновление не завершено. Обратитесь в поддержку для восстановления программы. Данные сохранены.",
                    ProductProfiles.Current.Name,
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                Shutdown(1);
                return;
            }
            // The delegate is evaluated later, whenever diagnostics asks for runtime state; it
            // resolves services at that time and reports "None" when no online session exists.
            SafeClientDiagnostics.ConfigureRuntime(() =>
            {
                string connection = services.GetRequiredService<IStoreDeviceConnectivityCoordinator>().Current.Status.ToString();
                string session = services.GetRequiredService<IOnlineSessionContext>().Session?.PrincipalType.ToString() ?? "None";
                bool adminLoggedIn = services.GetRequiredService<IOwnerPinService>().IsAdministrativeSessionUnlocked;
                return new SafeClientRuntimeState(connection, session, adminLoggedIn);
            });
            // Database initialization can throw DatabaseMigrationException, which goes to the
            // dedicated error window rather than the generic message.
            await services.GetRequiredService<IBrandService>().InitializeAsync();
            await services.GetRequiredService<IApplicationDatabaseInitializer>().InitializeAsync();
            // Startup first restores the stored session (restoreStoredSession: true), unlike logout.
            // If the user does not sign in, the program closes.
            if (services.GetRequiredService<ClientRuntimeOptions>().OnlineAuthenticationRequired &&
                !await services.GetRequiredService<IOnlineAuthenticationWorkflow>().EnsureAuthenticatedAsync(restoreStoredSession: true))
            {
                Shutdown();
                return;
            }
            // The backup result is discarded, but an exception thrown by the backup still reaches
            // the general catch and aborts startup.
            _ = await services.GetRequiredService<IDatabaseBackupService>().CreateDailyBackupAsync();

            MainWindow mainWindow = services.GetRequiredService<MainWindow>();
            _runtimeSettingsService = services.GetRequiredService<IStoreRuntimeSettingsService>();
            _runtimeSettingsService.Attach(mainWindow);
            StoreRuntimeSettingsApplicator runtimeSettingsApplicator = services.GetRequiredService<StoreRuntimeSettingsApplicator>();
            // When settings can be applied for the current session, they come from that path and a
            // failure only shows a warning. Otherwise the locally stored StartWithWindows flag is
            // pushed to the Windows startup service.
            if (runtimeSettingsApplicator.CanApplyForCurrentSession)
            {
                StoreRuntimeSettingsApplyResult result = await runtimeSettingsApplicator.ApplyForCurrentSessionAsync();
                if (!result.Succeeded)
                {
                    ClientMessageBox.Show(
                        result.ErrorMessage,
                        "Настройки программы",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            else
            {
                IApplicationSettingsStore settingsStore = services.GetRequiredService<IApplicationSettingsStore>();
                IWindowsStartupService startupService = services.GetRequiredService<IWindowsStartupService>();
                ApplicationSettings settings = await settingsStore.GetAsync();
                await startupService.SetEnabledAsync(settings.StartWithWindows);
            }

            // UAT builds show version text in the window title.
            if (BuildProfile.IsUat)
            {
                mainWindow.Title = ApplicationVersionInfo.DisplayText;
            }

            MainWindow = mainWindow;
            MainWindowViewModel mainViewModel = services.GetRequiredService<MainWindowViewModel>();
            // The date comes from the injected TimeProvider's local time, so at 23:30 local time
            // the current local day is used even if the UTC date has already moved on.
            await mainViewModel.InitializeAsync(DateOnly.FromDateTime(
                services.GetRequiredService<TimeProvider>().GetLocalNow().DateTime));
            mainViewModel.LogoutRequested += MainViewModel_LogoutRequested;
            // Closing the main window ends the application explicitly, whatever the shutdown mode
            // is.
            mainWindow.Closed += (_, _) => Shutdown();
            // The title override needs the variable to be exactly "1" and the backend address to
            // be loopback, so it never applies against a remote backend.
            if (Environment.GetEnvironmentVariable("MIRINOR_TASK_CRASH_REPRO") == "1" &&
                services.GetRequiredService<BackendClientOptions>().BaseAddress.IsLoopback)
            {
                mainWindow.Title = "Чекнул — проверка выполнения задачи";
            }
            // Readiness is reported when the window first renders, with today's task counts and
            // whether the Today page is showing for a user-account session.
            mainWindow.ContentRendered += (_, _) => SafeClientDiagnostics.Ready(
                mainViewModel.Today.TotalCount,
                mainViewModel.Today.CompletedCount,
                mainViewModel.CurrentPage == mainViewModel.Today &&
                    services.GetRequiredService<IOnlineSessionContext>().Session?.PrincipalType == RuntimePrincipalType.UserAccount,
                mainWindow.IsVisible);
            mainWindow.Show();
            // The coordinators start only after the window is shown: inactivity, the
            // session-switch subscription, the activation hook, reminders, connectivity, then
            // updates.
            _ownerModeInactivityCoordinator = services.GetRequiredService<OwnerModeInactivityCoordinator>();
            _ownerModeInactivityCoordinator.Start();
            Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            // From this point a second launch brings this window to the front.
            _singleInstanceCoordinator.SetActivationAction(() => ActivateMainWindow(mainWindow));
            _reminderCoordinator = services.GetRequiredService<LocalReminderCoordinator>();
            _reminderCoordinator.Start();
            _connectivityCoordinator = services.GetRequiredService<IStoreDeviceConnectivityCoordinator>();
            _connectivityCoordinator.Start();
            _updates = new(services.GetRequiredService<ClientUpdateTelemetryState>());
            _updates.Start(mainWindow, services);
        }
        catch (DatabaseMigrationException exception)
        {
            var databaseErrorWindow = new DatabaseMigrationErrorWindow(exception);
            _ = databaseErrorWindow.ShowDialog();
            Shutdown(1);
            return;
        }
        catch (Exception exception)
        {
            SafeClientDiagnostics.Capture(exception, "Startup");
            ClientMessageBox.Show(
                "Не удалось запустить приложение. Диагностика сохранена. Повторите запуск.",
                ProductProfiles.Current.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Everything here runs synchronously, so asynchronous stops are waited on with GetResult. The
    /// host is stopped and disposed last, after the coordinators that use its services. Any field
    /// may still be null if startup ended early, for example in a second instance.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        SafeClientDiagnostics.Lifecycle(ClientLifecycleEvent.Exit);
        _updates?.Dispose();
        SafeClientDiagnostics.CommandFailed -= ShowCommandFailure;
        _connectivityCoordinator?.StopAsync().GetAwaiter().GetResult();
        _reminderCoordinator?.Dispose();
        _runtimeSettingsService?.Dispose();
        Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        _ownerModeInactivityCoordinator?.Dispose();
        _singleInstanceCoordinator?.Dispose();
        if (_host is not null)
        {
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Bound to SafeClientDiagnostics.CommandFailed. The failure is only reported to the user; the
    /// application keeps running.
    /// </summary>
    private void ShowCommandFailure()
    {
        _ = Dispatcher.Invoke(() => ClientMessageBox.Show(
            "Действие завершилось с ошибкой. Диагностика сохранена. Обновите экран и проверьте состояние перед повторной попыткой.",
            ProductProfiles.Current.Name,
            MessageBoxButton.OK,
            MessageBoxImage.None));
    }

    /// <summary>
    /// Lets the inactivity coordinator and settings service prepare before the Windows session
    /// ends, then continues with default handling.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        _ownerModeInactivityCoordinator?.PrepareForSessionEnding();
        _runtimeSettingsService?.PrepareForShutdown();
        base.OnSessionEnding(e);
    }

    /// <summary>
    /// Only lock and disconnect reasons go further; unlock, logon and other switches return at
    /// once. The work is queued on the dispatcher because the event may arrive on a non-UI thread.
    /// </summary>
    private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason is not (Microsoft.Win32.SessionSwitchReason.SessionLock or
            Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect or
            Microsoft.Win32.SessionSwitchReason.RemoteDisconnect))
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(async () =>
        {
            if (_ownerModeInactivityCoordinator is not null)
            {
                await _ownerModeInactivityCoordinator.HandleSessionLockAsync();
            }
        });
    }

    /// <summary>
    /// Restores a minimized window first. Turning Topmost on and then off brings the window to the
    /// front without leaving it pinned above others.
    /// </summary>
    private static void ActivateMainWindow(Window mainWindow)
    {
        if (mainWindow.WindowState == WindowState.Minimized)
        {
            mainWindow.WindowState = WindowState.Normal;
        }

        mainWindow.Show();
        mainWindow.Activate();
        mainWindow.Topmost = true;
        mainWindow.Topmost = false;
        mainWindow.Focus();
    }

    private async void MainViewModel_LogoutRequested(object? sender, EventArgs e)
    {
        // Ignores the request if a logout is already running, the host does not exist, or
        // MainWindow is not the app's main window type.
        if (_isHandlingLogout || _host is null || MainWindow is not MainWindow mainWindow)
        {
            return;
        }

        _isHandlingLogout = true;
        try
        {
            // Reminders stop and the tray is suspended while the window is hidden for sign-in.
            _reminderCoordinator?.Stop();
            _runtimeSettingsService?.SuspendTray();
            mainWindow.Hide();
            // restoreStoredSession is false here, unlike at startup. A failed sign-in exits the
            // application through the settings service.
            if (!await _host.Services.GetRequiredService<IOnlineAuthenticationWorkflow>().EnsureAuthenticatedAsync(restoreStoredSession: false))
            {
                _runtimeSettingsService?.ExitApplication();
                return;
            }

            // After a successful sign-in the view model reloads its data, the window comes back to
            // the front, and connectivity and reminders start again.
            await _host.Services.GetRequiredService<MainWindowViewModel>().ReloadForCurrentLocationAsync();
            mainWindow.Show();
            ActivateMainWindow(mainWindow);
            _connectivityCoordinator?.Start();
            _reminderCoordinator?.Start();
        }
        finally
        {
            // Cleared even when sign-in fails or the reload throws, so later logout requests are
            // handled.
            _isHandlingLogout = false;
        }
    }
}
