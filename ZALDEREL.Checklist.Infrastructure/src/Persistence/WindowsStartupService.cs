using Microsoft.Win32;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>
/// Start with Windows for the current user: the product's value under the HKCU Run key holds the
/// quoted path of the running program. Turning it off deletes the value, if it is there.
/// </summary>
public sealed class WindowsStartupService(string? processPath) : IWindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Автозапуск поддерживается только в Windows.");
        }

        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            if (string.IsNullOrWhiteSpace(processPath))
            {
                throw new InvalidOperationException("Не удалось определить путь к программе для автозапуска.");
            }

            runKey.SetValue(BuildProfile.StartupValueName, $"\"{processPath}\"", RegistryValueKind.String);
        }
        else
        {
            runKey.DeleteValue(BuildProfile.StartupValueName, throwOnMissingValue: false);
        }

        return Task.CompletedTask;
    }
}
