/*
 * Describes one product build and derives its environment variable names, per-user data paths,
 * uninstall registry key and mutex name from the stored fields. Every path sits under DataPath, so
 * changing DataFolder moves the database, Secure, Logs and Backups together.
 */
using System.IO;

namespace ZALDEREL.Checklist.Domain;

/// <summary>Immutable, typed publishing contract. Do not add secrets, TLS material, or production data.</summary>
public sealed record ProductProfile(
    string Id, string BuildName, string Name, string Publisher,
    string DefaultBrandId, string DefaultThemeId, string ExecutableName, string DataFolder, string DatabaseFile,
    string InstanceKey, string RegistryNamespace, string StartupValueName, string ShortcutName,
    string InstallerId, string InstallFolder, string UpdateChannel, string EnvironmentPrefix,
    string SecureEntropyPrefix, string IconPath, bool AllowOrganizationBranding, bool SelfServiceOnboarding,
    ProductSupportProfile Support)
{
    /// <summary>
    /// For example, the prefix APP gives APP_DATA_DIRECTORY here and APP_BACKEND_BASE_ADDRESS
    /// below.
    /// </summary>
    public string DataDirectoryVariable => EnvironmentPrefix + "_DATA_DIRECTORY";
    public string BackendAddressVariable => EnvironmentPrefix + "_BACKEND_BASE_ADDRESS";
    public string DataPath(string localAppData) => Path.Combine(localAppData, DataFolder);
    public string DatabasePath(string localAppData) => Path.Combine(DataPath(localAppData), DatabaseFile);
    public string SecurePath(string localAppData) => Path.Combine(DataPath(localAppData), "Secure");
    public string LogsPath(string localAppData) => Path.Combine(DataPath(localAppData), "Logs");
    public string BackupsPath(string localAppData) => Path.Combine(DataPath(localAppData), "Backups");
    /// <summary>
    /// Doubled braces emit literal braces, so InstallerId ABC gives ...\Uninstall\{ABC}_is1.
    /// </summary>
    public string UninstallRegistryKey => $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{{{InstallerId}}}_is1";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so InstanceKey X yields
    /// Local\X.Mutex.
    /// </summary>
    public string MutexName => $"Local\\{InstanceKey}.Mutex";
}
