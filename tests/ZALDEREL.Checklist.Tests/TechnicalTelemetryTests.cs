/*
 * Tests a bounded diagnostic queue that persists events to a JSONL file in a per-test temp folder.
 * Each test builds queues over that one file with a fixed clock, records events with chosen
 * timestamps, and asserts on summaries taken at later instants. Between them the tests cover the
 * event cap, retention, deduplication, crash counting, acknowledgement surviving a reload, and the
 * file's byte cap.
 */
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Contracts.Telemetry;
using ZALDEREL.Checklist.Infrastructure.Diagnostics;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The local diagnostic queue whose summary the installation heartbeat carries.
/// </summary>
public sealed class TechnicalTelemetryTests : IDisposable
{
    /// <summary>
    /// Every event time and summary time is an offset from this instant, so results do not depend
    /// on the real clock.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own folder, so the queue file never carries events from another
    /// test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("telemetry-tests-").FullName;
    private readonly FixedClock _clock = new(Start);

    private string QueueFile => Path.Combine(_folder, "technical.jsonl");

    /// <summary>
    /// The delete is recursive so the queue file and anything else written there go with the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void QueueKeepsItsCountAndAgesEventsOut()
    {
        // The loop records 20 events, four more than the cap, so only 16 are left to count and the
        // newest, CODE_19, is the last error.
        var queue = Queue(new TechnicalDiagnosticQueueOptions { MaximumEvents = 16, Retention = TimeSpan.FromDays(1) });
        for (var index = 0; index < 20; index++)
            queue.Record(Event($"CODE_{index:00}", Start.AddSeconds(index)));

        var summary = queue.Summarize(Start.AddMinutes(1));
        Assert.Equal(16, summary.ErrorCountWindow);
        Assert.Equal("CODE_19", summary.LastErrorCode);

        // Two days on with a one-day retention, every event has aged out.
        var later = queue.Summarize(Start.AddDays(2));
        // Record equality compares all four fields, so counts, code and time must all be empty.
        Assert.Equal(new TechnicalErrorSummary(0, 0, null!, null), later);
    }

    [Fact]
    public void QueueDeduplicatesWithinTheWindowAndCountsCrashesApart()
    {
        // With a 60-second window, the repeat at 30 s has the same code and operation as the first
        // event, while the lifecycle event differs in operation and the one at 61 s is past the
        // window; of five records the test expects three errors and one crash.
        var queue = Queue(new TechnicalDiagnosticQueueOptions { DeduplicationWindow = TimeSpan.FromSeconds(60) });
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddSeconds(30)));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddSeconds(30), operation: "lifecycle"));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddSeconds(61)));
        queue.Record(Event("CLIENT_UNHANDLED_ERROR", Start.AddSeconds(70), severity: "fatal"));

        var summary = queue.Summarize(Start.AddMinutes(2));
        Assert.Equal(1, summary.CrashCountWindow);
        Assert.Equal(3, summary.ErrorCountWindow);
        // The fatal event is the newest, so it sets the last error time even though it is counted
        // as a crash.
        Assert.Equal(Start.AddSeconds(70), summary.LastErrorAtUtc);
    }

    [Fact]
    public void AcknowledgedEventsLeaveLaterSummariesAndTheFile()
    {
        var queue = Queue(new TechnicalDiagnosticQueueOptions());
        queue.Record(Event("DB_LOCAL_ERROR", Start));
        queue.Record(Event("CLIENT_COMMAND_FAILED", Start.AddMinutes(1)));

        // The acknowledgement instant falls between the two events, so only the later one is left.
        queue.Acknowledge(Start.AddSeconds(30));

        Assert.Equal(1, queue.Summarize(Start.AddMinutes(2)).ErrorCountWindow);
        // A second queue over the same file must see the acknowledgement as well, so it has to be
        // written to disk and not only kept in memory.
        var reloaded = Queue(new TechnicalDiagnosticQueueOptions()).Summarize(Start.AddMinutes(2));
        Assert.Equal(1, reloaded.ErrorCountWindow);
        Assert.Equal("CLIENT_COMMAND_FAILED", reloaded.LastErrorCode);
    }

    [Fact]
    public void QueueFileStaysUnderItsCapAndKeepsTheNewestEvents()
    {
        // The event cap is set above the 500 records, so only the 16 KiB byte cap can force events
        // out.
        var options = new TechnicalDiagnosticQueueOptions { MaximumEvents = 1024, MaximumFileBytes = 16 * 1024 };
        var queue = Queue(options);
        for (var index = 0; index < 500; index++)
            queue.Record(Event($"CODE_{index:000}", Start.AddSeconds(index)));

        Assert.InRange(new FileInfo(QueueFile).Length, 1, 16 * 1024);
        var reloaded = Queue(options).Summarize(Start.AddHours(1));
        // Fewer than 499 counted means the byte cap removed events, and CODE_499 being last shows
        // that the oldest ones went.
        Assert.InRange(reloaded.ErrorCountWindow, 1, 499);
        Assert.Equal("CODE_499", reloaded.LastErrorCode);
    }

    /// <summary>
    /// Every call builds a new queue over the same file and shares the one clock, which is how the
    /// tests reload.
    /// </summary>
    private BoundedTechnicalDiagnosticQueue Queue(TechnicalDiagnosticQueueOptions options) => new(_clock, options, QueueFile);

    private static TechnicalDiagnosticEvent Event(string code, DateTimeOffset at, string operation = "command", string severity = "error") =>
        new(code, "client", operation, at, severity, false);
}
