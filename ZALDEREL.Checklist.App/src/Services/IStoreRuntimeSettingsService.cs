/*
 * Runtime-settings contract bound to a WPF main window through Attach, with ApplyAsync applying
 * store settings and accepting optional cancellation, plus tray, exit and shutdown members; it is
 * disposable.
 */
using System.Windows;

using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.App.Services;

public interface IStoreRuntimeSettingsService : IDisposable
{
    bool TrayEnabled { get; }

    void Attach(Window mainWindow);

    Task<StoreRuntimeSettingsApplyResult> ApplyAsync(
        StoreSettings settings,
        CancellationToken cancellationToken = default);

    void SuspendTray();

    void ExitApplication();

    void PrepareForShutdown();
}
