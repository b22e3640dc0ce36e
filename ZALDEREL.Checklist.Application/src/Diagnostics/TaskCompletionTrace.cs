/*
 * Records the stages of one task completion as snapshots tied to the current async flow. Begin
 * opens a flow, Mark replaces its snapshot and forwards an entry to Sink, and disposing the
 * returned scope restores the outer flow. Task ids are reported only as a salted HMAC pseudonym.
 * Last keeps the most recent snapshot from any flow, and Current shows the one for the calling
 * flow.
 */
using System.Security.Cryptography;

namespace ZALDEREL.Checklist.Application.Diagnostics;

public static class TaskCompletionTrace
{
    /// <summary>
    /// Written by every Mark regardless of flow, and read without locking through Volatile.
    /// </summary>
    private static CompletionTraceSnapshot? _last;
    /// <summary>
    /// Child async flows inherit the same Flow reference, so their Mark calls update the holder the
    /// parent sees.
    /// </summary>
    private static readonly AsyncLocal<Flow> CurrentValue = new();
    /// <summary>
    /// Salt is random per process. The same task id gives the same pseudonym within one run and a
    /// different one after a restart.
    /// </summary>
    private static readonly byte[] Salt = RandomNumberGenerator.GetBytes(32);

    public static Action<CompletionTraceEntry>? Sink { get; set; }
    public static CompletionTraceSnapshot? Current =>
        CurrentValue.Value is { } flow ? Volatile.Read(ref flow.Snapshot) : null;
    public static CompletionTraceSnapshot? Last => Volatile.Read(ref _last);

    public static IDisposable Begin(Guid taskId)
    {
        // No allocation or hashing happens while no diagnostic sink is installed.
        if (Sink is null)
            return new Scope(CurrentValue.Value, false);
        // The previous flow is saved so that nested Begin calls unwind in order on Dispose.
        var previous = CurrentValue.Value;
        // The first 16 hex characters cover the first 8 bytes of the HMAC.
        var pseudonym = Convert.ToHexString(
            HMACSHA256.HashData(Salt, taskId.ToByteArray()))[..16];
        CurrentValue.Value = new Flow(new CompletionTraceSnapshot(
            Guid.NewGuid().ToString("N"), pseudonym,
            CompletionStage.BEFORE_EXECUTION, CompletionStep.Enter));
        // Emits the opening entry. The flow is already installed, so Mark finds it.
        Mark(CompletionStage.BEFORE_EXECUTION, CompletionStep.Enter);
        return new Scope(previous, true);
    }

    public static void Mark(CompletionStage stage, CompletionStep step, Exception? exception = null)
    {
        var flow = CurrentValue.Value;
        // Outside a Begin scope, or when Begin ran without a sink, nothing is recorded.
        if (flow is null) return;
        // The with-expression keeps the trace id and pseudonym and replaces only the stage and
        // step.
        var snapshot = Volatile.Read(ref flow.Snapshot) with { Stage = stage, Step = step };
        Volatile.Write(ref flow.Snapshot, snapshot);
        Volatile.Write(ref _last, snapshot);
        try { Sink?.Invoke(new CompletionTraceEntry(snapshot, exception)); } catch { /* A trace-sink defect must not affect the caller. */ }
    }

    /// <summary>
    /// Mutable holder so that the snapshot can change without reassigning the AsyncLocal value.
    /// </summary>
    private sealed class Flow { public CompletionTraceSnapshot Snapshot; public Flow(CompletionTraceSnapshot snapshot) => Snapshot = snapshot; }
    /// <summary>
    /// An inactive scope, created when there is no sink, leaves the current flow untouched on
    /// Dispose.
    /// </summary>
    private sealed class Scope(Flow? previous, bool active) : IDisposable
    {
        public void Dispose() { if (active) CurrentValue.Value = previous!; }
    }
}
