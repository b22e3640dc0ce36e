using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Updates;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The update coordinator through the Infrastructure classes the App gives it: manifests signed with
/// the test's key and files served by a handler in the test, state and staging in a temp folder,
/// readiness on a real SQLite file. Authenticode and the installer are never reached.
/// </summary>
public sealed class UpdateCoordinatorTests
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("good");

    [Fact]
    public async Task Check_TakesSignedManifest_RefusesTamperedAndReplayed()
    {
        using var signing = new UpdateSigning();
        using var client = await LocalClient.StartAsync();
        var served = new Dictionary<string, byte[]> { ["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(revision: 9)) };

        var available = await Coordinator(signing, client, served).CheckAsync();
        Assert.Equal(UpdateStatus.Available, available.Status);
        Assert.Equal(9, available.Update!.Manifest.BuildRevision);

        var forged = UpdateSigning.Manifest(revision: 10);
        served["/manifest.json"] = signing.Envelope(forged, _ => JsonSerializer.SerializeToUtf8Bytes(forged with { SHA256 = "00" }));
        Assert.Equal(UpdateStatus.InvalidManifest, (await Coordinator(signing, client, served).CheckAsync()).Status);

        // A fresh coordinator reads the revision the first check recorded in the state file.
        served["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(revision: 8));
        Assert.Equal(UpdateStatus.ReplayRejected, (await Coordinator(signing, client, served).CheckAsync()).Status);
        served["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(revision: 9, sha256: "AB"));
        Assert.Equal(UpdateStatus.ReplayRejected, (await Coordinator(signing, client, served).CheckAsync()).Status);
    }

    [Theory]
    [InlineData("bad!", UpdateStatus.IntegrityFailed)]
    [InlineData("goo", UpdateStatus.IntegrityFailed)]
    [InlineData("good!", UpdateStatus.DownloadFailed)]
    public async Task Install_ChecksDownloadAgainstSizeAndHash(string download, UpdateStatus expected)
    {
        using var signing = new UpdateSigning();
        using var client = await LocalClient.StartAsync();
        var served = new Dictionary<string, byte[]>
        {
            ["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(size: Installer.Length, sha256: Convert.ToHexString(SHA256.HashData(Installer)))),
            ["/setup.exe"] = Encoding.ASCII.GetBytes(download)
        };
        var coordinator = Coordinator(signing, client, served);
        var update = (await coordinator.CheckAsync()).Update!;

        Assert.Equal(expected, await coordinator.InstallAsync(update));
        Assert.Empty(Directory.GetDirectories(Path.Combine(client.Folder, "Updates", "Stage")));
    }

    [Fact]
    public async Task Install_RefusedWhileSyncOutboxHasRows()
    {
        using var signing = new UpdateSigning();
        using var client = await LocalClient.StartAsync();
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = client.Database.DatabasePath }.ToString()))
        {
            await connection.OpenAsync();
            await using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO StoreSyncOutbox (OperationId, StoreDeviceId, StoreLocationId, EntityId, MutationType, Payload, CreatedAtUtc, AttemptCount, Status) VALUES ($id, $device, $location, $entity, $type, $payload, $created, $attempts, $status)";
            foreach (var (name, value) in new (string, object)[] { ("$id", Guid.NewGuid()), ("$device", Guid.NewGuid()), ("$location", Guid.NewGuid()), ("$entity", Guid.NewGuid()), ("$type", 1), ("$payload", "{}"), ("$created", UpdateSigning.Now.UtcDateTime), ("$attempts", 0), ("$status", 1) })
                insert.Parameters.AddWithValue(name, value);
            await insert.ExecuteNonQueryAsync();
        }

        var served = new Dictionary<string, byte[]> { ["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest()), ["/setup.exe"] = Installer };
        var coordinator = Coordinator(signing, client, served);
        var update = (await coordinator.CheckAsync()).Update!;

        Assert.Equal(UpdateStatus.PendingWork, await coordinator.InstallAsync(update));
    }

    private static UpdateCoordinator Coordinator(UpdateSigning signing, LocalClient client, Dictionary<string, byte[]> served)
    {
        var gate = signing.Gate(client.Folder);
        var root = PrivateUpdateStorage.ProductRoot(gate.Identity);
        var transport = new HttpsUpdateTransport(gate, new ServedFiles(served));
        return new UpdateCoordinator(gate, new Version(1, 0, 0), 1, transport, new AtomicUpdateStateStore(root), transport,
            new WindowsUpdateSignatureVerifier(gate.Environment), new UpdateHandoffInstaller(gate), new SqliteUpdateReadiness(client.Database),
            new PrivateUpdateStaging(Path.Combine(root, "Stage")), new FixedClock(UpdateSigning.Now));
    }

    private sealed class ServedFiles(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

[CollectionDefinition(nameof(UpdateHelperTests), DisableParallelization = true)]
public sealed class UpdateHelperCollection;

/// <summary>
/// The helper's early refusals through Program.RunAsync. The data-directory variable places the
/// product root in a temp folder, and the base directory is set to where the helper "runs" from,
/// with a policy that allows installing; both are process-wide, so these tests run alone.
/// </summary>
[Collection(nameof(UpdateHelperTests))]
public sealed class UpdateHelperTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zalderel-helper-").FullName;
    private readonly string? _dataDirectory = Environment.GetEnvironmentVariable(ProductProfiles.Current.DataDirectoryVariable);

    public UpdateHelperTests() => Environment.SetEnvironmentVariable(ProductProfiles.Current.DataDirectoryVariable, Path.Combine(_folder, "data"));

    [Theory]
    [InlineData]
    [InlineData("x")]
    [InlineData("8f5a3c2e-0b1d-4e6f-9a7b-2c3d4e5f6a7b")]
    public async Task WrongArguments_20(params string[] args) => Assert.Equal(20, await RunFrom(Path.Combine(_folder, "app"), args));

    [Fact]
    public async Task OutsideItsHandoffFolder_21() => Assert.Equal(21, await RunFrom(Path.Combine(_folder, "app"), Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task UnfinishedUpdate_22()
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(UpdateInstallBarrier.Marker)!);
        File.WriteAllText(UpdateInstallBarrier.Marker, """{"State":"WaitingForApplicationExit"}""");
        Assert.False(UpdateInstallBarrier.NeedsRecovery());
        File.WriteAllText(UpdateInstallBarrier.Marker, """{"State":"Installing","ReleaseId":"release-7","Version":"1.2.0.7"}""");

        Assert.Equal(22, await RunFrom(Handoff(id), id));
    }

    [Theory]
    [InlineData(131_073, 100)]
    [InlineData(100, 4_097)]
    public async Task OversizeFiles_23(int manifestBytes, int requestBytes)
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Handoff(id));
        File.WriteAllBytes(Path.Combine(Handoff(id), "manifest.json"), new byte[manifestBytes]);
        File.WriteAllBytes(Path.Combine(Handoff(id), "request.json"), new byte[requestBytes]);

        Assert.Equal(23, await RunFrom(Handoff(id), id));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(ProductProfiles.Current.DataDirectoryVariable, _dataDirectory);
        Directory.Delete(_folder, recursive: true);
    }

    private static string Handoff(string id) => Path.Combine(PrivateUpdateStorage.ProductRoot(PackagedUpdatePolicy.Identity), "Handoffs", id);

    private static async Task<int> RunFrom(string baseDirectory, params string[] args)
    {
        using var signing = new UpdateSigning();
        var gate = signing.Gate();
        Directory.CreateDirectory(baseDirectory);
        File.WriteAllText(Path.Combine(baseDirectory, PackagedUpdatePolicy.FileName), JsonSerializer.Serialize(new
        {
            ManifestUri = gate.ManifestUri, gate.Channel, Environment = "Production", gate.Architecture, gate.PublicKeys
        }));
        // As the runtime gives it: with a trailing separator.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory + Path.DirectorySeparatorChar);
        try
        {
            Assert.True(PackagedUpdatePolicy.Load().CanInstall);
            return await Program.RunAsync(args);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        }
    }
}
