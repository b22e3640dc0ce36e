/*
 * Guards the owner's administration actions (reading state, toggling start-with-Windows, creating
 * a manual database backup) behind an unlocked administrative session. Every public method checks
 * access first, so a locked session throws before any side effect. Administrative activity is
 * recorded with the PIN service only after the awaited work completes, so a failing step leaves it
 * unrecorded.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class ApplicationAdministrationService(
    IOwnerPinService ownerPinService,
    IApplicationSettingsStore settingsStore,
    IWindowsStartupService windowsStartupService,
    IDatabaseBackupService databaseBackupService) : IApplicationAdministrationService
{
    public async Task<ApplicationAdministrationState> GetStateAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureAdministrativeAccess();
        var settings = await settingsStore.GetAsync(cancellationToken);
        ownerPinService.RecordAdministrativeActivity();
        return new(
            settings.StartWithWindows,
            databaseBackupService.DatabasePath,
            databaseBackupService.BackupsDirectoryPath);
    }

    /// <summary>
    /// The startup service is changed first and the stored setting is rewritten only after that
    /// call returns, so a throw from SetEnabledAsync leaves the saved value as it was.
    /// </summary>
    public async Task SetStartWithWindowsAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        EnsureAdministrativeAccess();
        await windowsStartupService.SetEnabledAsync(enabled, cancellationToken);
        var settings = await settingsStore.GetAsync(cancellationToken);
        await settingsStore.SaveAsync(settings with { StartWithWindows = enabled }, cancellationToken);
        ownerPinService.RecordAdministrativeActivity();
    }

    public async Task<string> CreateManualBackupAsync(CancellationToken cancellationToken = default)
    {
        EnsureAdministrativeAccess();
        var result = await databaseBackupService.CreateManualBackupAsync(cancellationToken);
        ownerPinService.RecordAdministrativeActivity();
        return result;
    }

    /// <summary>
    /// Throws InvalidOperationException, not ChecklistValidationException, when the administrative
    /// session is locked.
    /// </summary>
    private void EnsureAdministrativeAccess()
    {
        if (!ownerPinService.IsAdministrativeSessionUnlocked)
        {
            throw new InvalidOperationException("Административная сессия завершена. Войдите снова.");
        }
    }
}
