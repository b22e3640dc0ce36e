using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Contracts.Platform;
using ZALDEREL.Checklist.Contracts.Telemetry;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Infrastructure.Diagnostics;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The local diagnostic queue and the installation heartbeat that carries its summary.
/// </summary>
public sealed class TechnicalTelemetryTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("telemetry-tests-").FullName;
    private readonly FixedClock _clock = new(Start);

    private string QueueFile => Path.Combine(_folder, "technical.jsonl");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void QueueKeepsItsCountAndAgesEventsOut()
    {
        var queue = Queue(new TechnicalDiagnosticQueueOptions { MaximumEvents = 16, Retention = TimeSpan.FromDays(1) });
        for (var index = 0; index < 20; index++)
            queue.Record(Event($"CODE_{index:00}", Start.AddSeconds(index)));

        var summary = queue.Summarize(Start.AddMinutes(1));
        Assert.Equal(16, summary.ErrorCountWindow);
        Assert.Equal("CODE_19", summary.LastErrorCode);

        var later = queue.Summarize(Start.AddDays(2));
        Assert.Equal(new TechnicalErrorSummary(0, 0, null!, null), later);
    }

    [Fact]
    public void QueueDeduplicatesWithinTheWindowAndCountsCrashesApart()
    {
        var queue = Queue(new TechnicalDiagnosticQueueOptions { DeduplicationWindow = TimeSpan.FromSeconds(60) });
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddSeconds(30)));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddSeconds(30), operation: "lifecycle"));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddSeconds(61)));
        queue.Record(Event("CLIENT_UNHANDLED_ERROR", Start.AddSeconds(70), severity: "fatal"));

        var summary = queue.Summarize(Start.AddMinutes(2));
        Assert.Equal(1, summary.CrashCountWindow);
        Assert.Equal(3, summary.ErrorCountWindow);
        Assert.Equal(Start.AddSeconds(70), summary.LastErrorAtUtc);
    }

    [Fact]
    public void AcknowledgedEventsLeaveLaterSummariesAndTheFile()
    {
        var queue = Queue(new TechnicalDiagnosticQueueOptions());
        queue.Record(Event("DB_LOCAL_ERROR", Start));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddMinutes(1)));

        queue.Acknowledge(Start.AddSeconds(30));

        Assert.Equal(1, queue.Summarize(Start.AddMinutes(2)).ErrorCountWindow);
        var reloaded = Queue(new TechnicalDiagnosticQueueOptions()).Summarize(Start.AddMinutes(2));
        Assert.Equal(1, reloaded.ErrorCountWindow);
        Assert.Equal("CLIENT_COMMAND_FAILED", reloaded.LastErrorCode);
    }

    [Fact]
    public void QueueFileStaysUnderItsCapAndKeepsTheNewestEvents()
    {
        var options = new TechnicalDiagnosticQueueOptions { MaximumEvents = 1024, MaximumFileBytes = 16 * 1024 };
        var queue = Queue(options);
        for (var index = 0; index < 500; index++)
            queue.Record(Event($"CODE_{index:000}", Start.AddSeconds(index)));

        Assert.InRange(new FileInfo(QueueFile).Length, 1, 16 * 1024);
        var reloaded = Queue(options).Summarize(Start.AddHours(1));
        Assert.InRange(reloaded.ErrorCountWindow, 1, 499);
        Assert.Equal("CODE_499", reloaded.LastErrorCode);
    }

    [Fact]
    public async Task HeartbeatGoesWithTheDeviceTokenWhenDueAndWaitsForTheNextInterval()
    {
        var heartbeat = new Heartbeat(_clock);
        heartbeat.Sessions.SetSession(Session(RuntimePrincipalType.StoreDevice));

        Assert.Equal(TelemetryAttempt.Sent, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));
        var (request, token) = Assert.Single(heartbeat.Transport.Sent);
        Assert.Equal("device-token", token);
        Assert.Equal(heartbeat.InstallationId, request.InstallationId);
        Assert.Equal(ProductIdentifiers.Zalderel, request.ProductId);
        Assert.Equal("1.2.0", request.AppVersion);
        Assert.Same(heartbeat.Snapshots.Snapshot, request.Technical);
        Assert.Equal(Start, heartbeat.Snapshots.DeliveredThrough);
        Assert.Equal(Start, heartbeat.Snapshots.ContactAt);

        _clock.Now = Start.AddMinutes(14);
        Assert.Equal(TelemetryAttempt.NotDue, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));
        _clock.Now = Start.AddMinutes(15);
        Assert.Equal(TelemetryAttempt.Sent, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));
        Assert.Equal(2, heartbeat.Transport.Sent.Count);
    }

    [Fact]
    public async Task HeartbeatWithoutASessionSendsNothing()
    {
        var heartbeat = new Heartbeat(_clock);

        Assert.Equal(TelemetryAttempt.NoSession, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));
        Assert.Empty(heartbeat.Transport.Sent);
    }

    [Fact]
    public async Task FailedHeartbeatIsDeferredForTheRetryInterval()
    {
        var heartbeat = new Heartbeat(_clock);
        heartbeat.Sessions.SetSession(Session(RuntimePrincipalType.UserAccount));
        heartbeat.Transport.Accepts = false;

        Assert.Equal(TelemetryAttempt.Deferred, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));
        Assert.Equal("user-token", heartbeat.Transport.Sent.Single().AccessToken);
        _clock.Now = Start.AddMinutes(4);
        Assert.Equal(TelemetryAttempt.NotDue, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));

        _clock.Now = Start.AddMinutes(5);
        heartbeat.Transport.Failure = new HttpRequestException("connection refused");
        Assert.Equal(TelemetryAttempt.Deferred, await heartbeat.Coordinator.TryReportAsync(CancellationToken.None));
        Assert.Null(heartbeat.Snapshots.DeliveredThrough);
    }

    private BoundedTechnicalDiagnosticQueue Queue(TechnicalDiagnosticQueueOptions options) => new(_clock, options, QueueFile);

    private static TechnicalDiagnosticEvent Event(string code, DateTimeOffset at, string operation = "command", string severity = "error") =>
        new(code, "client", operation, at, severity, false);

    private static OnlineSession Session(RuntimePrincipalType principal) =>
        new(null, null, Guid.NewGuid(), principal, "Касса 1", Guid.NewGuid(), "Магазин", null, PlatformRole.None, [], null);

    private sealed class Heartbeat
    {
        public Heartbeat(TimeProvider clock)
        {
            Snapshots = new SnapshotSource(clock);
            Coordinator = new InstallationTelemetryCoordinator(
                new IdentityStore(InstallationId), Transport, Sessions, new BindingStore(),
                new DeviceAuthentication(), new UserAuthentication(), "1.2.0",
                new InstallationTelemetryOptions
                {
                    SuccessInterval = TimeSpan.FromMinutes(15),
                    RetryInterval = TimeSpan.FromMinutes(5),
                    RequestTimeout = TimeSpan.FromSeconds(5)
                },
                clock, Snapshots);
        }

        public Guid InstallationId { get; } = Guid.NewGuid();
        public Transport Transport { get; } = new();
        public OnlineSessionContext Sessions { get; } = new(Guid.NewGuid());
        public SnapshotSource Snapshots { get; }
        public InstallationTelemetryCoordinator Coordinator { get; }
    }

    private sealed class Transport : IInstallationTelemetryTransport
    {
        public List<(InstallationHeartbeatRequest Request, string AccessToken)> Sent { get; } = [];
        public bool Accepts { get; set; } = true;
        public Exception? Failure { get; set; }

        public Task<bool> SendAsync(InstallationHeartbeatRequest request, string accessToken, CancellationToken ct)
        {
            if (Failure is not null)
                throw Failure;
            Sent.Add((request, accessToken));
            return Task.FromResult(Accepts);
        }
    }

    private sealed class SnapshotSource(TimeProvider clock) : IClientTechnicalSnapshotSource
    {
        public ClientTechnicalSnapshot? Snapshot { get; private set; }
        public DateTimeOffset? ContactAt { get; private set; }
        public DateTimeOffset? DeliveredThrough { get; private set; }

        public Task<ClientTechnicalSnapshot> BuildAsync(CancellationToken cancellationToken) =>
            Task.FromResult(Snapshot = new ClientTechnicalSnapshot(
                clock.GetUtcNow(), "1.2.0", "7", "Running", "Bound", null, null, null, 0, null, "Online", "1", "Compatible",
                new TechnicalUpdateHealth("Idle", null, "1.2.0", null!, "None"), new TechnicalErrorSummary(0, 0, null!, null)));

        public void MarkApiContactSucceeded(DateTimeOffset atUtc) => ContactAt = atUtc;

        public void MarkSnapshotDelivered(DateTimeOffset throughUtc) => DeliveredThrough = throughUtc;
    }

    private sealed class IdentityStore(Guid id) : IInstallationIdentityStore
    {
        public Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default) => Task.FromResult(id);
    }

    private sealed class BindingStore : ISecureStoreDeviceBindingStore
    {
        public Task<SecureStoreDeviceBindingReadResult> ReadAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(SecureStoreDeviceBindingReadResult.Missing);
        public Task SaveAsync(StoreDeviceBinding binding, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class DeviceAuthentication : IStoreDeviceAuthenticationService
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("device-token");
        public Task<StoreDeviceResult> RestoreAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<StoreDeviceResult> ActivateAsync(string activationCode, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task ClearBindingAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class UserAuthentication : IClientAuthenticationService
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("user-token");
        public OnlineSession? GetCurrentSession() => throw new NotSupportedException();
        public Task<ClientOwnerRegistrationResult> RegisterOwnerAsync(ClientOwnerRegistrationInput input, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ClientAuthenticationResult> LoginAsync(string login, string password, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ClientAuthenticationResult> RestoreSessionAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ClientAuthenticationResult> RefreshAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ClientAuthenticationResult> SelectLocationAsync(Guid storeLocationId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ClientAuthenticationResult> SelectStoreLocationAsync(Guid storeLocationId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task LogoutAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
