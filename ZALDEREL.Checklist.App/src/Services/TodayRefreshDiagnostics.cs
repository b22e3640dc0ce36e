/*
 * Gated by the same fixed-value check as the input observer, but with its own switch, it writes
 * stage records for each Today refresh to a per-process file. Begin creates a Scope per refresh
 * with a random id. Mark logs stages, Complete logs the end, and Dispose logs an abort when
 * Complete never ran. WaitAtBoundaryAsync can pause one refresh per process, only while a flag
 * file exists, until CompletionStarted signals it or 15 minutes pass. The pending signal is shared
 * through a static field.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Logs Today refresh stages and can hold one refresh at its boundary; a no-op unless enabled.
/// </summary>
internal static class TodayRefreshDiagnostics
{
    /// <summary>
    /// Only the file's presence is checked, not its contents.
    /// </summary>
    private const string ArmFile =
        @"C:\CodexTemp\Mirinor-TaskCrash-20261008\scenario-e\evidence\refresh-hold.flag";
    /// <summary>
    /// This holds a value only while a hold is pending. It is published and read with volatile
    /// access because CompletionStarted runs on a different path from the waiting refresh.
    /// </summary>
    private static TaskCompletionSource<bool>? _waiting;
    /// <summary>
    /// Goes from 0 to 1 once and is never reset, so at most one refresh per process is ever held.
    /// </summary>
    private static int _claimed;
    internal static bool IsEnabled(string? product, string? user, string? backend,
        string? capture, string? refresh)
        => product == "mirinor" &&
           string.Equals(user, "MirinorCrash08", StringComparison.OrdinalIgnoreCase) &&
           backend is "http://127.0.0.1:51879" or "http://127.0.0.1:51879/" &&
           capture == "1" && refresh == "1";
    /// <summary>
    /// Re-evaluated on every access, reading environment variables each time.
    /// </summary>
    private static bool Enabled
        => IsEnabled(
            ZALDEREL.Checklist.Domain.ProductProfiles.Current.Id,
            Environment.UserName,
            Environment.GetEnvironmentVariable("MIRINOR_BACKEND_BASE_ADDRESS"),
            Environment.GetEnvironmentVariable("MIRINOR_TASK_CRASH_REPRO"),
            Environment.GetEnvironmentVariable("MIRINOR_SCENARIO_E_REFRESH"));
    /// <summary>
    /// The enabled state is fixed when the scope is created, so one refresh logs consistently even
    /// if the switch changes.
    /// </summary>
    internal static Scope Begin(bool hasVisibleTasks)
        => new(Enabled, hasVisibleTasks);
    internal static void RecordTodayState(int tasks, int completed)
    {
        if (!Enabled) return;
        try
        {
            SafeClientDiagnostics.DurableAppend(
                ApplicationDataPaths.LogsDirectoryPath,
                $"refresh-boundary-{Environment.ProcessId}.jsonl",
                JsonSerializer.Serialize(new
                {
                    observedAtUtc = DateTimeOffset.UtcNow,
                    processId = Environment.ProcessId,
                    stage = "TODAY_AFTER_COMPLETION",
                    tasks,
                    completed
                }));
        }
        catch
        {
            // A diagnostic failure must not alter the observed product state.
        }
    }

    /// <summary>
    /// Does nothing when no hold is pending, and repeated calls are harmless because of
    /// TrySetResult.
    /// </summary>
    internal static void CompletionStarted()
        => Volatile.Read(ref _waiting)?.TrySetResult(true);

    /// <summary>
    /// A timeout returns false, but any other fault of the signal task propagates to the caller.
    /// </summary>
    internal static async Task<bool> WaitForClickAsync(Task signal, TimeSpan budget)
    {
        try
        {
            await signal.WaitAsync(budget);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    internal sealed class Scope : IDisposable
    {
        private readonly bool _enabled;
        private readonly bool _hasVisibleTasks;
        private readonly string _refresh;
        private bool _ended;

        public Scope(bool enabled, bool hasVisibleTasks)
        {
            _enabled = enabled;
            _hasVisibleTasks = hasVisibleTasks;
            // Uses the 32-hex-digit form with no dashes, which ties together every stage record of
            // one refresh.
            _refresh = Guid.NewGuid().ToString("N");
        }

        internal void Mark(string stage, int? tasks = null, int? completed = null)
        {
            if (!_enabled) return;
            try
            {
                SafeClientDiagnostics.DurableAppend(
                    ApplicationDataPaths.LogsDirectoryPath,
                    $"refresh-boundary-{Environment.ProcessId}.jsonl",
                    JsonSerializer.Serialize(new
                    {
                        observedAtUtc = DateTimeOffset.UtcNow,
                        processId = Environment.ProcessId,
                        refresh = _refresh,
                        stage,
                        tasks,
                        completed,
                        thread = Environment.CurrentManagedThreadId
                    }));
            }
            catch
            {
                // Diagnostics must never change product behavior.
            }
        }

        internal async Task WaitAtBoundaryAsync()
        {
            // The flag file is checked before claiming, so a missing file does not use up the
            // single allowed hold.
            if (!_enabled || !_hasVisibleTasks || !File.Exists(ArmFile) ||
                Interlocked.CompareExchange(ref _claimed, 1, 0) != 0)
            {
                return;
            }
            // Asynchronous continuations keep the refresh from resuming inline on the caller of
            // CompletionStarted.
            var waiting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Publishing happens before the HELD mark, so a completion that starts right after the
            // hold is logged still releases it.
            Volatile.Write(ref _waiting, waiting);
            Mark("REFRESH_BOUNDARY_HELD");
            try
            {
                bool released = await TodayRefreshDiagnostics.WaitForClickAsync(
                    waiting.Task,
                    TimeSpan.FromMinutes(15));
                Mark(released ? "REFRESH_BOUNDARY_RELEASED_BY_COMMAND" : "REFRESH_BOUNDARY_TIMEOUT");
            }
            finally
            {
                // The field is cleared only if it still holds this hold's source.
                Interlocked.CompareExchange(ref _waiting, null, waiting);
            }
        }

        internal void Complete(int tasks, int completed)
        {
            Mark("REFRESH_END", tasks, completed);
            // Setting this flag suppresses the abort record that Dispose would otherwise write.
            _ended = true;
        }

        public void Dispose()
        {
            if (!_ended) Mark("REFRESH_ABORTED");
        }
    }
}
