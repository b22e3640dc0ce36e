// One short run of the notifications library: a checklist snapshot becomes events, the outbox
// queues them, and the dispatcher sends them through the Telegram adapter to the loopback
// stand-in of stubs/TelegramBotApiStub, started here unless its URL is given.
// Usage: dotnet run --project examples/NotificationsExample [http://127.0.0.1:PORT/]
using System.Diagnostics;
using Shared.Notifications;
using Shared.Notifications.Zalderel;
using TelegramBotApiStub;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

using var standIn = args.Length == 0 ? TelegramBotApiStandIn.Start(log: Console.Out) : null;
var endpoint = standIn?.Endpoint ?? new Uri(args[0]);
const string zoneId = "Europe/Moscow";
// Today's date in Moscow, taken from the real clock, so the example runs on the current store
// date.
var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(zoneId)).DateTime);
// The store day starts at 12:00 Moscow time whatever the hour, so every run gives the same events.
var clock = new ExampleClock(NotificationClock.AtLocal(today, new TimeOnly(12, 0), zoneId));
// The same fixed instant as a UTC DateTime, used for the snapshot's task timestamps.
var at = clock.GetUtcNow().UtcDateTime;
// The outbox database lives in a fresh temporary folder that is deleted after the run.
var folder = Directory.CreateTempSubdirectory("notifications-example-").FullName;
var outbox = new NotificationOutbox(Path.Combine(folder, "example.notifications.sqlite"));
// The Zalderel product is switched on in the one gate shared by enqueue, the adapter and the
// dispatcher.
var gate = new NotificationProductGate { ZalderelEnabled = true };
var scope = new NotificationScope("zalderel-checklist", Guid.NewGuid(), Guid.NewGuid());

// The only task left undone, and the only id put into the settings below.
var showcase = Guid.NewGuid();
var snapshot = new ScopedChecklistSnapshot(scope, clock.GetUtcNow(), new TodayChecklistSnapshot(today, [
        new(Guid.NewGuid(), "Открыть кассу", "", TaskDayBlock.Morning, TaskExecutionType.Checkbox, TaskScheduleType.Daily, new(9, 0), true, at, null, null, null),
        new(showcase, "Проверить витрину", "", TaskDayBlock.Day, TaskExecutionType.Checkbox, TaskScheduleType.Daily, new(11, 0), false, null, null, null, null),
        new(Guid.NewGuid(), "Температура и влажность", "", TaskDayBlock.Morning, TaskExecutionType.TemperatureHumidity, TaskScheduleType.Daily, new(10, 0), true, null, 21.5m, 45m, at),
        new(Guid.NewGuid(), "Покупателей за утро", "", TaskDayBlock.Morning, TaskExecutionType.Number, TaskScheduleType.Daily, null, true, at, null, null, null, NumberAnswer: 14, MetricUnit: "чел.")]),
    new ProductionSummaryInfo(3, 3, 1, 1, false, new ClimateSummaryInfo(true, new(21.5m, 45m, at), null)));
var settings = new ChecklistNotificationSettings(new HashSet<Guid> { showcase }, new HashSet<Guid>());

NotificationSubscription Subscribe(NotificationKind kind, TimeOnly? sendAt) => new(
    Guid.NewGuid(), scope, 1, true, DeliveryChannel.Telegram, RecipientKind.User, "100500", "example-bot",
    clock.GetUtcNow().AddDays(30), zoneId, new NotificationPolicy(kind, Enabled: true, LocalSendTime: sendAt));
var policies = new ChecklistNotificationPolicies(clock);
// Two subscriptions, a daily summary at 11:55 local time and a timed-task-due one with no send
// time; each is saved, evaluated against the snapshot, and every resulting event is enqueued with
// a line showing whether it was added.
foreach (var subscription in new[] { Subscribe(NotificationKind.DailySummary, new(11, 55)), Subscribe(NotificationKind.TimedTaskDue, null) })
{
    outbox.SaveSubscription(subscription, clock.GetUtcNow());
    foreach (var e in policies.Evaluate(snapshot, subscription, settings))
        Console.WriteLine($"{e.Kind} {e.SourceKey}: added {outbox.Enqueue(e, subscription.Id, gate, clock.GetUtcNow()).Added}");
}

var secrets = new InMemorySecretStore(new() { ["example-bot"] = "123456:example-token" });
// Redirects are turned off on the handler passed to the adapter.
using var telegram = new TelegramAdapter(gate, secrets, clock, new SocketsHttpHandler { AllowAutoRedirect = false }, endpoint);
var validator = new ChecklistSourceValidator(new InMemorySnapshotSource(snapshot, clock), settings, clock);
var dispatcher = new NotificationDispatcher(outbox, gate, validator, [telegram], clock);
// Messages to one recipient are spaced about three seconds apart, so the loop waits for that.
while (outbox.List(scope).Any(d => d.Status is DeliveryStatus.Pending or DeliveryStatus.RetryScheduled))
    if (!await dispatcher.DispatchOneAsync(scope)) await Task.Delay(250);
// Prints each delivery's final status, code and provider message id.
foreach (var d in outbox.List(scope))
    Console.WriteLine($"{d.Event.Kind} {d.Event.SourceKey}: {d.Status} / {d.Code}, message_id {d.ProviderMessageId}");
Directory.Delete(folder, true);

/// <summary>
/// Starts at the fixed noon instant and advances with real elapsed time: 3.5 s into the run it
/// reads 12:00:03.5 Moscow time.
/// </summary>
sealed class ExampleClock(DateTimeOffset start) : TimeProvider
{
    private readonly long _started = Stopwatch.GetTimestamp();
    public override DateTimeOffset GetUtcNow() => start + Stopwatch.GetElapsedTime(_started);
}

sealed class InMemorySecretStore(Dictionary<string, string> tokens) : INotificationSecretStore
{
    /// <summary>
    /// An unknown credential id yields null.
    /// </summary>
    public Task<string?> ReadAsync(NotificationScope scope, DeliveryChannel channel, string credentialId, CancellationToken cancellationToken) =>
        Task.FromResult(tokens.GetValueOrDefault(credentialId));
}

// Every read sees the same checklist, freshly captured.
sealed class InMemorySnapshotSource(ScopedChecklistSnapshot snapshot, TimeProvider clock) : IScopedChecklistSnapshotSource
{
    public Task<ScopedChecklistSnapshot> ReadAsync(NotificationScope scope, DateOnly workDate, CancellationToken cancellationToken) =>
        Task.FromResult(snapshot with { CapturedAtUtc = clock.GetUtcNow() });
}
