/*
 * Loads and saves application settings as indented JSON at one path. A per-instance semaphore
 * serializes reads and writes, so a read never overlaps a save made through the same instance. On
 * first read a missing file is created with the defaults. A file written by a newer settings
 * version is refused, while older ones are returned stamped with the current version number. Saves
 * are written to a temporary file that is then moved over the real one.
 */
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class JsonApplicationSettingsStore : IApplicationSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// It is held for the whole read or write. SaveCoreAsync assumes its caller already holds it,
    /// which is why GetAsync can call it without deadlocking.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonApplicationSettingsStore(string? settingsPath = null)
    {
        SettingsPath = settingsPath ?? ApplicationDataPaths.SettingsPath;
    }

    public string SettingsPath { get; }

    public async Task<ApplicationSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(SettingsPath))
            {
                await SaveCoreAsync(ApplicationSettings.Default, cancellationToken);
                return ApplicationSettings.Default;
            }

            await using var stream = File.OpenRead(SettingsPath);
            // A JSON literal null deserializes to null and falls back to the defaults; property
            // names match case-insensitively.
            var settings = await JsonSerializer.DeserializeAsync<ApplicationSettings>(
                stream,
                SerializerOptions,
                cancellationToken) ?? ApplicationSettings.Default;

            if (settings.SettingsVersion > ApplicationSettings.CurrentSettingsVersion)
            {
                throw new InvalidOperationException(
                    $"Версия настроек {settings.SettingsVersion} новее поддерживаемой " +
                    $"версии {ApplicationSettings.CurrentSettingsVersion}.");
            }

            // Only the returned copy gets the current version number; the file on disk keeps its
            // old number until the next save.
            return settings with { SettingsVersion = ApplicationSettings.CurrentSettingsVersion };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await SaveCoreAsync(settings, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveCoreAsync(ApplicationSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)
            ?? throw new InvalidOperationException("Не удалось определить каталог настроек."));

        var temporaryPath = SettingsPath + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if the move did not happen, for example after a
            // serialization failure or cancellation, so it is removed here.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
