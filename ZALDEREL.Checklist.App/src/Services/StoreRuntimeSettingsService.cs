using System.ComponentModel;
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Entities;
using Forms = System.Windows.Forms;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Applies a store's Windows-side settings: start with Windows and the tray icon. With the tray on,
/// closing the main window hides it to the tray, and the program ends through the tray menu or
/// ExitApplication.
/// </summary>
public sealed class StoreRuntimeSettingsService : IStoreRuntimeSettingsService
{
    private readonly IWindowsStartupService _startupService;
    private readonly IApplicationSettingsStore _settingsStore;
    private Window? _mainWindow;
    private Forms.NotifyIcon? _trayIcon;
    private bool _isSuspended;
    private bool _isExiting;

    public StoreRuntimeSettingsService(IWindowsStartupService startupService, IApplicationSettingsStore settingsStore)
    {
        _startupService = startupService;
        _settingsStore = settingsStore;
    }

    public bool TrayEnabled { get; private set; }

    public void Attach(Window mainWindow)
    {
        _mainWindow = mainWindow;
        mainWindow.Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Autostart is written first; if that fails the tray is left as it was. The local settings
    /// follow the store's autostart, so a start without a store session keeps the same choice.
    /// </summary>
    public async Task<StoreRuntimeSettingsApplyResult> ApplyAsync(
        StoreSettings settings,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _startupService.SetEnabledAsync(settings.AutostartEnabled, cancellationToken);
            var local = await _settingsStore.GetAsync(cancellationToken);
            if (local.StartWithWindows != settings.AutostartEnabled)
                await _settingsStore.SaveAsync(local with { StartWithWindows = settings.AutostartEnabled }, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SafeClientDiagnostics.Capture(exception, "StoreRuntimeSettingsService.ApplyAsync");
            return new StoreRuntimeSettingsApplyResult(false, "Не удалось изменить автозапуск программы вместе с Windows.");
        }

        TrayEnabled = settings.TrayEnabled;
        _isSuspended = false;
        UpdateTrayIcon();
        return StoreRuntimeSettingsApplyResult.Success;
    }

    /// <summary>
    /// Hides the tray icon while nobody is signed in; the next ApplyAsync brings it back.
    /// </summary>
    public void SuspendTray()
    {
        _isSuspended = true;
        UpdateTrayIcon();
    }

    public void ExitApplication()
    {
        PrepareForShutdown();
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>
    /// From here on closing the main window is no longer turned into hiding it.
    /// </summary>
    public void PrepareForShutdown()
    {
        _isExiting = true;
        RemoveTrayIcon();
    }

    public void Dispose() => RemoveTrayIcon();

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_isExiting || _trayIcon is null || _mainWindow is null)
            return;

        e.Cancel = true;
        _mainWindow.Hide();
    }

    private void UpdateTrayIcon()
    {
        if (!TrayEnabled || _isSuspended || _isExiting)
        {
            RemoveTrayIcon();
            return;
        }

        if (_trayIcon is not null)
            return;

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Выход", null, (_, _) => ExitApplication());
        _trayIcon = new Forms.NotifyIcon
        {
            Text = ProductProfiles.Current.Name,
            Icon = (Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null)
                ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    private void RemoveTrayIcon()
    {
        if (_trayIcon is null)
            return;

        _trayIcon.Visible = false;
        _trayIcon.ContextMenuStrip?.Dispose();
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null)
            return;

        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }
}
