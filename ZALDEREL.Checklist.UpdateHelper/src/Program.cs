/*
 * Runs as a one-shot update helper started with a single handoff id, and installs a signed update
 * only after a series of checks. It loads the packaged policy and confirms that it is running from
 * that id's handoff folder under the product root. It holds install.lock open, then validates the
 * manifest, the request, the parent process, the installer bytes and signature, and the installed
 * version. Each failed check returns its own code (20 to 29, or 31), and any exception returns 30.
 * On success it writes a barrier marker, waits for the parent to exit, runs the installer
 * silently, confirms the resulting file version and reports through result.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Infrastructure.Updates;
using Microsoft.Data.Sqlite;

internal class Program { private static async Task<int> Main(string[] args) => await RunAsync(args); internal static async Task<int> RunAsync(string[] args)
{
    // The catch block reads these three values: directory decides whether a result file can be
    // written, installerLaunched picks RecoveryRequired or NotInstalled, and trustedCurrent allows
    // the marker to be removed.
    string? directory = null;
    var installerLaunched = false;
    var trustedCurrent = false;

    try
    {
        var loaded = PackagedUpdatePolicy.Load();
        // Format "N" accepts exactly 32 hex digits with no hyphens, so the id cannot carry path
        // separators into the handoff path built below.
        if (!loaded.CanInstall || args.Length != 1 || !Guid.TryParseExact(args[0], "N", out _))
        {
            return 20;
        }

        var root = PrivateUpdateStorage.ProductRoot(loaded.Identity);
        directory = Path.Combine(root, "Handoffs", args[0]);
        PrivateUpdateStorage.Ensure(directory);
        // The base directory, minus its trailing separator, must equal root\Handoffs\<id> (case is
        // ignored), or the helper returns 21.
        if (!string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
        {
            return 21;
        }

        var lockPath = Path.Combine(root, "install.lock");
        PrivateUpdateStorage.RejectReparse(lockPath);
        // With FileShare.Read, a second helper that also asks for write access fails with an
        // IOException, which returns 30. The lock is held until RunAsync returns.
        using var lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (UpdateInstallBarrier.NeedsRecovery())
        {
            return 22;
        }

        var manifestPath = Path.Combine(directory, "manifest.json");
        var requestPath = Path.Combine(directory, "request.json");
        PrivateUpdateStorage.RejectReparse(manifestPath);
        PrivateUpdateStorage.RejectReparse(requestPath);
        // The limits are 128 KiB for the manifest and 4 KiB for the request. A missing file makes
        // FileInfo.Length throw, which returns 30.
        if (new FileInfo(manifestPath).Length > 131_072 || new FileInfo(requestPath).Length > 4_096)
        {
            return 23;
        }

        var verifier = new SignedManifestVerifier(loaded, TimeProvider.System);
        var verified = verifier.Verify(await File.ReadAllBytesAsync(manifestPath));
        var state = await new AtomicUpdateStateStore(root).ReadAsync();
        // Rejects rollback: with a stored revision of 12, manifest revision 11 returns 31, and
        // revision 12 passes only if both the release id and the hash match the stored ones.
        // Revision 13 passes.
        if (state.HighestRevision > verified.Manifest.BuildRevision || (state.HighestRevision == verified.Manifest.BuildRevision &&
            (state.ReleaseId != verified.Manifest.ReleaseId || !string.Equals(state.SHA256, verified.Manifest.SHA256, StringComparison.OrdinalIgnoreCase))))
        {
            return 31;
        }

        // A JSON literal null yields null here, and the dereference that follows throws, which
        // returns 30.
        var request = JsonSerializer.Deserialize<UpdateHandoffRequest>(await File.ReadAllTextAsync(requestPath))!;
        var installed = UpdateInstallBarrier.InstalledApplication(loaded.Identity);
        if (!string.Equals(installed, request.ApplicationPath, StringComparison.OrdinalIgnoreCase))
        {
            return 24;
        }
        // GetProcessById throws if no process has that id. The UTC start-tick comparison rejects a
        // different process that has reused the same pid.
        using var parent = Process.GetProcessById(request.ParentPid);
        if (parent.StartTime.ToUniversalTime().Ticks != request.ParentStartTicks)
        {
            return 25;
        }
        if (!string.Equals(parent.MainModule?.FileName, installed, StringComparison.OrdinalIgnoreCase))
        {
            return 26;
        }

        var installerPath = Path.Combine(directory, loaded.Identity.InstallerFileName);
        PrivateUpdateStorage.RejectReparse(installerPath);
        await using var installer = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is compared first, then the SHA-256 of the whole stream as hex, ignoring
        // case.
        if (installer.Length != verified.Manifest.FileSize ||
            !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(installer)), verified.Manifest.SHA256, StringComparison.OrdinalIgnoreCase))
        {
            return 27;
        }

        var signatureProof = await new WindowsUpdateSignatureVerifier(loaded.Environment)
            .VerifyAsync(installerPath, CancellationToken.None);
        var targetVersion = Version.Parse(verified.Manifest.PublicVersion);
        // Build becomes 0 when the public version has only major.minor (Build is -1), and the
        // revision comes from the manifest: "2.4" with revision 57 gives 2.4.0.57.
        var expectedVersion = new Version(targetVersion.Major, targetVersion.Minor, Math.Max(0, targetVersion.Build), verified.Manifest.BuildRevision);
        if (!signatureProof.Matches(verified.Manifest, loaded))
        {
            return 28;
        }
        var installedInfo = FileVersionInfo.GetVersionInfo(installed);
        var installedVersion = new Version(installedInfo.FileMajorPart, installedInfo.FileMinorPart, installedInfo.FileBuildPart, installedInfo.FilePrivatePart);
        if (installedVersion >= expectedVersion ||
            SignedManifestVerifier.NormalizeVersion(installedVersion) < SignedManifestVerifier.NormalizeVersion(Version.Parse(verified.Manifest.MinimumSupportedVersion)))
        {
            return 29;
        }

        // This is set before the marker is written, so a failure from here until the installer
        // starts lets the catch delete the marker.
        trustedCurrent = true;
        await File.WriteAllTextAsync(UpdateInstallBarrier.Marker,
            JsonSerializer.Serialize(new { State = "WaitingForApplicationExit", verified.Manifest.ReleaseId, Version = expectedVersion.ToString() }));
        // The ready file is written only after every check above has passed.
        await File.WriteAllTextAsync(Path.Combine(directory, "ready"), "verified");
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
        {
            // If the parent is still alive after 90 seconds, cancellation throws, and the catch
            // reports NotInstalled.
            await parent.WaitForExitAsync(timeout.Token);
        }

        // Any live process with the application's name whose main module is the installed
        // executable stops the update.
        foreach (var process in Process.GetProcessesByName(loaded.Identity.ApplicationIdentity))
        using (process)
        {
            if (!process.HasExited &&
                string.Equals(process.MainModule?.FileName, installed, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("another_instance");
            }
        }

        // The stored envelope goes through the same verifier again after the wait, so a failure
        // now still stops the update before installing.
        verifier.Verify(verified.EnvelopeBytes);

        var dataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            loaded.Identity.DataFolder,
            loaded.Identity.ProductId == "mirinor" ? "mirinor.db" : "zalderel-checklist.db");
        PrivateUpdateStorage.RejectReparse(dataPath);
        if (File.Exists(dataPath))
        {
            // The database is opened read-only. A missing file or a missing StoreSyncOutbox table
            // counts as no pending work, while any outbox row stops the update.
            var connectionBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = dataPath,
                Mode = SqliteOpenMode.ReadOnly
            };
            await using var connection = new SqliteConnection(connectionBuilder.ToString());
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='StoreSyncOutbox'";
            if (Convert.ToInt64(await command.ExecuteScalarAsync()) > 0)
            {
                using var pending = connection.CreateCommand();
                pending.CommandText = "SELECT count(*) FROM StoreSyncOutbox";
                if (Convert.ToInt64(await pending.ExecuteScalarAsync()) != 0)
                {
                    throw new IOException("pending_work");
                }
            }
        }

        trustedCurrent = true;
        // From here the marker records the Installing state.
        await File.WriteAllTextAsync(UpdateInstallBarrier.Marker, JsonSerializer.Serialize(new
        {
            State = "Installing",
            verified.Manifest.ReleaseId,
            Version = expectedVersion.ToString()
        }));
        // The silent switches are passed through shell execution, with the handoff folder as the
        // working directory.
        var psi = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            WorkingDirectory = directory,
            Arguments = "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS"
        };
        using var setup = Process.Start(psi) ?? throw new IOException("installer_start");
        // From this point a failure reports RecoveryRequired and leaves the marker in place.
        installerLaunched = true;
        // An installer that runs past 20 minutes causes a cancellation exception, which returns
        // 30.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(20)))
        {
            await setup.WaitForExitAsync(timeout.Token);
        }
        if (setup.ExitCode != 0) throw new IOException("installer_failed");
        // The install location must be the same after setup as before.
        if (UpdateInstallBarrier.InstalledApplication(loaded.Identity) != installed) throw new IOException("installation_path_changed");
        var resultInfo = FileVersionInfo.GetVersionInfo(installed);
        var resultVersion = new Version(resultInfo.FileMajorPart, resultInfo.FileMinorPart, resultInfo.FileBuildPart, resultInfo.FilePrivatePart);
        // The resulting file version must equal the expected one exactly; a newer or older version
        // also fails.
        if (resultVersion != expectedVersion) throw new IOException("installed_version_mismatch");
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"),
            JsonSerializer.Serialize(new { State = "Installed", Version = expectedVersion.ToString(), Success = true }));
        // The marker is deleted only after a verified successful install.
        File.Delete(UpdateInstallBarrier.Marker);
        // The helper restarts the updated application and returns 0 without waiting for it.
        Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installed) });
        return 0;
    }
    catch
    {
        // A result is written only when the handoff folder exists. The marker is deleted only if
        // this run got as far as writing it and the installer never started.
        if (directory is not null && Directory.Exists(directory))
        {
            await File.WriteAllTextAsync(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { State = installerLaunched ? "RecoveryRequired" : "NotInstalled", Success = false }));
            if (trustedCurrent && !installerLaunched && File.Exists(UpdateInstallBarrier.Marker))
            {
                File.Delete(UpdateInstallBarrier.Marker);
            }
        }
        return 30;
    }
} }
