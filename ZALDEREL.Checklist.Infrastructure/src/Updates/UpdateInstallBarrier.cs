using System.Text.Json;
using Microsoft.Win32;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// The install marker the update helper keeps while it works, and where the installer put the app.
/// </summary>
public static class UpdateInstallBarrier
{
    public static string Marker => Path.Combine(PrivateUpdateStorage.ProductRoot(PackagedUpdatePolicy.Identity), "install-marker.json");

    /// <summary>
    /// The helper writes WaitingForApplicationExit before it signals the app and Installing before
    /// it starts the installer, so only a marker that does not say WaitingForApplicationExit (an
    /// installer that may have stopped half way, or a marker cut short) needs recovery.
    /// </summary>
    public static bool NeedsRecovery()
    {
        var marker = Marker;
        if (!File.Exists(marker))
            return false;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(marker));
            return document.RootElement.GetProperty("State").GetString() != "WaitingForApplicationExit";
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The installed executable, from the install location the installer records under the
    /// product's uninstall key (per machine first, then per user). Windows only.
    /// </summary>
    public static string InstalledApplication(UpdateProductIdentity identity)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        var uninstallKey = ProductProfiles.All.Single(p => p.Id == identity.ProductId).UninstallRegistryKey;
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(uninstallKey);
            if (key?.GetValue("InstallLocation") is string location && location.Length > 0)
                return Path.GetFullPath(Path.Combine(location, identity.ApplicationIdentity + ".exe"));
        }

        throw new IOException("application_not_installed");
    }
}
