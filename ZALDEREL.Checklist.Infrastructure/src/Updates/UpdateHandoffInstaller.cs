using System.Diagnostics;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Updates;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// Hands a verified installer to the update helper, which runs it after the app has closed. The
/// helper ships in the UpdateHelper folder beside the app and refuses to run from anywhere but its
/// handoff folder, so it is copied, with the packaged policy, into a fresh one under the product
/// root together with manifest.json, request.json and the installer.
/// </summary>
public sealed class UpdateHandoffInstaller : IUpdateInstaller
{
    public const string HelperFolderName = "UpdateHelper";
    public const string HelperExecutableName = "ZALDEREL.Checklist.UpdateHelper.exe";
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromMinutes(2);
    private readonly UpdateReleaseGate _gate;

    public UpdateHandoffInstaller(UpdateReleaseGate gate)
    {
        _gate = gate;
    }

    /// <summary>
    /// Returns 3010 once the helper writes "ready" (it has verified the update and now waits for
    /// this process to exit); if it writes result.json or exits first, its exit code.
    /// </summary>
    public async Task<int> RunAsync(string verifiedInstallerPath, AuthenticatedUpdate update, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("N");
        var directory = Path.Combine(PrivateUpdateStorage.ProductRoot(_gate.Identity), "Handoffs", id);
        PrivateUpdateStorage.Ensure(directory);
        var helperFolder = Path.Combine(AppContext.BaseDirectory, HelperFolderName);
        foreach (var file in Directory.EnumerateFiles(helperFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(directory, Path.GetRelativePath(helperFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        File.Copy(Path.Combine(AppContext.BaseDirectory, PackagedUpdatePolicy.FileName), Path.Combine(directory, PackagedUpdatePolicy.FileName), overwrite: true);
        await File.WriteAllBytesAsync(Path.Combine(directory, "manifest.json"), update.EnvelopeBytes, cancellationToken);
        using (var current = Process.GetCurrentProcess())
        {
            var request = new UpdateHandoffRequest(Environment.ProcessPath ?? throw new IOException("process_path"), current.Id, current.StartTime.ToUniversalTime().Ticks);
            await File.WriteAllTextAsync(Path.Combine(directory, "request.json"), JsonSerializer.Serialize(request), cancellationToken);
        }

        File.Copy(verifiedInstallerPath, Path.Combine(directory, _gate.Identity.InstallerFileName));
        using var helper = Process.Start(new ProcessStartInfo(Path.Combine(directory, HelperExecutableName), id)
        {
            UseShellExecute = false,
            WorkingDirectory = directory
        }) ?? throw new IOException("update_helper_start");
        var ready = Path.Combine(directory, "ready");
        var result = Path.Combine(directory, "result.json");
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(ReadyTimeout);
        while (!File.Exists(result) && !helper.HasExited)
        {
            if (File.Exists(ready) && await File.ReadAllTextAsync(ready, wait.Token) == "verified")
                return 3010;
            await Task.Delay(TimeSpan.FromMilliseconds(200), wait.Token);
        }

        await helper.WaitForExitAsync(wait.Token);
        return helper.ExitCode;
    }
}
