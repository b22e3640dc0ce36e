/*
 * Drives UpdateCoordinator through real Infrastructure classes: manifests are signed with a key
 * made by the test, and an in-memory handler serves bytes by URL path. A LocalClient supplies the
 * folder and SQLite database. Coordinator() builds a fresh coordinator on each call, but all of
 * them share the client folder, so state recorded by one check is read by the next. The tests
 * cover signature checks, replay by revision, checking a download against its size and hash with
 * staging cleanup, and refusal while sync work is queued.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Infrastructure.Updates;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The update coordinator through the Infrastructure classes the App gives it: manifests signed with
/// the test's key and files served by a handler in the test, state and staging in a temp folder,
/// readiness on a real SQLite file. Authenticode and the installer are never reached.
/// </summary>
public sealed class UpdateCoordinatorTests
{
    /// <summary>
    /// Four bytes, matching the default size of 4 that UpdateSigning.Manifest declares.
    /// </summary>
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("good");

    [Fact]
    public async Task CheckTakesASignedManifestAndRefusesTamperedAndReplayedOnes()
    {
        using var signing = new UpdateSigning();
        using var client = await LocalClient.StartAsync();
        // The same dictionary is passed to every coordinator and the handler looks paths up in it
        // on each request, so later changes to it are served.
        var served = new Dictionary<string, byte[]> { ["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(revision: 9)) };

        var available = await Coordinator(signing, client, served).CheckAsync();
        Assert.Equal(UpdateStatus.Available, available.Status);
        Assert.Equal(9, available.Update!.Manifest.BuildRevision);

        var forged = UpdateSigning.Manifest(revision: 10);
        // The signature is computed over the real payload, but the envelope carries a payload with
        // a different SHA256, so the signature no longer matches and revision 10 is never
        // accepted.
        served["/manifest.json"] = signing.Envelope(forged, _ => JsonSerializer.SerializeToUtf8Bytes(forged with { SHA256 = "00" }));
        Assert.Equal(UpdateStatus.InvalidManifest, (await Coordinator(signing, client, served).CheckAsync()).Status);

        // A fresh coordinator reads the revision the first check recorded in the state file.
        served["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(revision: 8));
        Assert.Equal(UpdateStatus.ReplayRejected, (await Coordinator(signing, client, served).CheckAsync()).Status);
        // Revision 9 is the one already recorded, and the test expects a changed hash under that
        // same revision to be refused too.
        served["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest(revision: 9, sha256: "AB"));
        Assert.Equal(UpdateStatus.ReplayRejected, (await Coordinator(signing, client, served).CheckAsync()).Status);
    }

    /// <summary>
    /// "bad!" has the declared length of 4 but the wrong hash, "goo" is one byte short, and "good!"
    /// is one byte over the declared size, which the test expects to fail as a download rather than
    /// on integrity.
    /// </summary>
    [Theory]
    [InlineData("bad!", UpdateStatus.IntegrityFailed)]
    [InlineData("goo", UpdateStatus.IntegrityFailed)]
    [InlineData("good!", UpdateStatus.DownloadFailed)]
    public async Task InstallChecksTheDownloadAgainstItsSizeAndHash(string download, UpdateStatus expected)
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
        // Whatever the outcome, no staged folder may be left behind.
        Assert.Empty(Directory.GetDirectories(Path.Combine(client.Folder, "Updates", "Stage")));
    }

    [Fact]
    public async Task InstallIsRefusedWhileTheSyncOutboxHasRows()
    {
        using var signing = new UpdateSigning();
        using var client = await LocalClient.StartAsync();
        // The outbox row is written straight into the client's database file, so the readiness
        // check sees it just as it would see a real pending sync.
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = client.Database.DatabasePath }.ToString()))
        {
            await connection.OpenAsync();
            await using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO StoreSyncOutbox (OperationId, StoreDeviceId, StoreLocationId, EntityId, MutationType, Payload, CreatedAtUtc, AttemptCount, Status) VALUES ($id, $device, $location, $entity, $type, $payload, $created, $attempts, $status)";
            // The row is inserted with a status of 1 and an attempt count of 0.
            foreach (var (name, value) in new (string, object)[] { ("$id", Guid.NewGuid()), ("$device", Guid.NewGuid()), ("$location", Guid.NewGuid()), ("$entity", Guid.NewGuid()), ("$type", 1), ("$payload", "{}"), ("$created", UpdateSigning.Now.UtcDateTime), ("$attempts", 0), ("$status", 1) })
                insert.Parameters.AddWithValue(name, value);
            await insert.ExecuteNonQueryAsync();
        }

        var served = new Dictionary<string, byte[]> { ["/manifest.json"] = signing.Envelope(UpdateSigning.Manifest()), ["/setup.exe"] = Installer };
        var coordinator = Coordinator(signing, client, served);
        var update = (await coordinator.CheckAsync()).Update!;

        Assert.Equal(UpdateStatus.PendingWork, await coordinator.InstallAsync(update));
    }

    /// <summary>
    /// The clock is set to UpdateSigning.Now, which lies inside the manifest's window of one day
    /// before to seven days after.
    /// </summary>
    private static UpdateCoordinator Coordinator(UpdateSigning signing, LocalClient client, Dictionary<string, byte[]> served)
    {
        var gate = signing.Gate(client.Folder);
        var root = PrivateUpdateStorage.ProductRoot(gate.Identity);
        // The one transport object fills both of the coordinator's transport parameters.
        var transport = new HttpsUpdateTransport(gate, new ServedFiles(served));
        return new UpdateCoordinator(gate, new Version(1, 0, 0), 1, transport, new AtomicUpdateStateStore(root), transport,
            new WindowsUpdateSignatureVerifier(gate.Environment), new UpdateHandoffInstaller(gate), new SqliteUpdateReadiness(client.Database),
            new PrivateUpdateStaging(Path.Combine(root, "Stage")), new FixedClock(UpdateSigning.Now));
    }

    /// <summary>
    /// Only the path is matched and the host is ignored, so nothing is fetched over the network;
    /// unknown paths get 404.
    /// </summary>
    private sealed class ServedFiles(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
