/*
 * Appends client diagnostics as JSON lines to log files: command and unhandled exceptions,
 * lifecycle events, readiness counts, and completion-trace entries routed through the sink that
 * Initialize installs. Serialize builds each exception record from the exception chain, the
 * completion-trace snapshot and optional runtime state supplied by ConfigureRuntime. Exception
 * messages are written only when they appear on an exact allow list. Capture also records a
 * technical event on the queue set by ConfigureTechnicalQueue. Every write goes through Write,
 * which takes one lock and falls back to a temp folder, and each failure is swallowed.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Data.Sqlite;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.App.Services;

public static class SafeClientDiagnostics
{
    /// <summary>
    /// Only writes made through Write take this lock; other callers of DurableAppend append without
    /// it.
    /// </summary>
    private static readonly object WriteGate = new();
    /// <summary>
    /// Built once per process from a UTC timestamp and the process id, so each run gets its own
    /// task-completion file.
    /// </summary>
    private static readonly string Run = $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Environment.ProcessId}";
    /// <summary>
    /// When this is unset, or the delegate throws, records carry a null runtime value.
    /// </summary>
    private static Func<SafeClientRuntimeState>? _runtime;
    /// <summary>
    /// When this is unset, Capture skips the queue but still writes the file.
    /// </summary>
    private static ITechnicalDiagnosticQueue? _technical;
    public static event Action? CommandFailed;

    public static void Initialize()
    {
        // Passes the entry's own snapshot, so Serialize does not fall back to the current or last
        // trace.
        TaskCompletionTrace.Sink = entry =>
            Write($"task-completion-{Run}.jsonl", Serialize(entry.Exception, "TaskItemViewModel.SaveCompletionAsync", entry.Context));
        Lifecycle(ClientLifecycleEvent.Startup);
    }
    public static void ConfigureRuntime(Func<SafeClientRuntimeState> runtime) => _runtime = runtime;
    public static void ConfigureTechnicalQueue(ITechnicalDiagnosticQueue queue) => _technical = queue;

    public static void ReportCommandFailure(Exception exception, MethodBase command)
    {
        // The context takes the form of the declaring type's full name, a dot, and the method
        // name; a null declaring type leaves just a dot before the name.
        Capture(exception, $"{command.DeclaringType?.FullName}.{command.Name}");
        // Subscribers are notified only after the capture attempt, which itself never throws.
        CommandFailed?.Invoke();
    }

    /// <summary>
    /// Only messages that match this list character for character are kept. Any other text,
    /// including other languages or wording variants, becomes the redaction marker, so arbitrary
    /// exception text is not written.
    /// </summary>
    internal static string SafeMessage(Exception exception) => exception.Message switch
    {
        "Collection was modified; enumeration operation may not execute." => exception.Message,
        "The calling thread cannot access this object because a different thread owns it." => exception.Message,
        "This type of CollectionView does not support changes to its SourceCollection from a thread different from the Dispatcher thread." => exception.Message,
        "Object reference not set to an instance of an object." => exception.Message,
        "Sequence contains no elements" => exception.Message,
        "Sequence contains more than one element" => exception.Message,
        "Sequence contains more than one matching element" => exception.Message,
        "Cannot access a disposed object." => exception.Message,
        "Задача текущей торговой точки не найдена." => exception.Message,
        "Текущий сотрудник не имеет доступа к торговой точке задачи." => exception.Message,
        "Разовая задача уже закрыта." => exception.Message,
        "Не найдена привязка устройства магазина." => exception.Message,
        _ => "[REDACTED_UNTRUSTED_EXCEPTION_MESSAGE]"
    };

    internal static string Serialize(Exception? exception, string context) =>
        Serialize(exception, context, null);

    /// <summary>
    /// The trace is taken in order from the explicit snapshot, then the active trace, then the last
    /// one seen. The timelineRelation field reads "active" only when an active trace existed. For
    /// example, with no active trace and a stored last one, the record is marked as last-observed.
    /// </summary>
    private static string Serialize(Exception? exception, string context, CompletionTraceSnapshot? trace)
    {
        var current = TaskCompletionTrace.Current;
        trace ??= current ?? TaskCompletionTrace.Last;
        SafeClientRuntimeState? runtime = null;
        // A failing runtime delegate must not stop the record from being written.
        try { runtime = _runtime?.Invoke(); } catch { }
        var payload = new
        {
            observedAtUtc = DateTimeOffset.UtcNow,
            capturedAtLocal = DateTimeOffset.Now,
            appVersion = ApplicationVersionInfo.Version,
            moduleVersionId = typeof(SafeClientDiagnostics).Assembly.ManifestModule.ModuleVersionId,
            product = ZALDEREL.Checklist.Domain.ProductProfiles.Current.Id,
            processId = Environment.ProcessId,
            managedThreadId = Environment.CurrentManagedThreadId,
            isThreadPoolThread = Thread.CurrentThread.IsThreadPoolThread,
            dispatcherThreadAccess = System.Windows.Application.Current?.Dispatcher.CheckAccess(),
            context,
            originMethod = trace is null ? null : "TaskItemViewModel.SaveCompletionAsync",
            timelineRelation = current is null ? "last-observed-not-proof-of-causality" : "active",
            operation = trace?.Operation,
            taskReference = trace?.TaskReference,
            stage = trace?.Stage.ToString(),
            step = trace?.Step.ToString(),
            runtime,
            exceptions = exception is null ? Array.Empty<object>() : ExceptionChain(exception).Select(error => new
            {
                exceptionType = error.GetType().FullName,
                error.HResult,
                message = SafeMessage(error),
                providerExceptionMessageRetained = !SafeMessage(error).StartsWith("[REDACTED", StringComparison.Ordinal),
                sqliteErrorCode = (error as SqliteException)?.SqliteErrorCode,
                sqliteExtendedErrorCode = (error as SqliteException)?.SqliteExtendedErrorCode,
                stack = new System.Diagnostics.StackTrace(error, true).GetFrames()?.Select(frame =>
                {
                    // The frame's method can be null, which leaves the method fields partly empty
                    // rather than failing.
                    var method = frame.GetMethod();
                    return new
                    {
                        method = $"{method?.DeclaringType?.FullName}.{method?.Name}",
                        signature = method?.ToString(),
                        moduleVersionId = method?.Module.ModuleVersionId,
                        ilOffset = frame.GetILOffset(),
                        nativeOffset = frame.GetNativeOffset(),
                        line = frame.GetFileLineNumber(),
                        column = frame.GetFileColumnNumber()
                    };
                }).ToArray()
            }).ToArray()
        };
        return JsonSerializer.Serialize(payload);
    }

    public static void Capture(Exception exception, string context)
    {
        try
        {
            // Only these three contexts count as fatal lifecycle errors; every other context is
            // logged as a command error.
            var terminal = context is "DispatcherUnhandledException" or "AppDomainUnhandledException" or "Startup";
            _technical?.Record(new TechnicalDiagnosticEvent(
                terminal ? "CLIENT_UNHANDLED_ERROR" : "CLIENT_COMMAND_FAILED",
                "client",
                terminal ? "lifecycle" : "command",
                DateTimeOffset.UtcNow,
                terminal ? "fatal" : "error",
                false));
        }
        catch { }
        // This is a separate try, so the file record is still written when queue recording throws.
        try { Write("client-errors.jsonl", Serialize(exception, context)); }
        catch { }
    }

    public static void Lifecycle(ClientLifecycleEvent value)
    {
        // No exception is passed, so the exceptions array is empty and the trace comes from the
        // current or last snapshot.
        Write($"task-completion-{Run}.jsonl", Serialize(null, value.ToString(), null));
    }

    /// <summary>
    /// Writes a standalone readiness record without trace, runtime or exception fields.
    /// </summary>
    public static void Ready(int tasks, int completed, bool employeeToday, bool visible) =>
        Write(
            $"task-completion-{Run}.jsonl",
            JsonSerializer.Serialize(new
            {
                observedAtUtc = DateTimeOffset.UtcNow,
                capturedAtLocal = DateTimeOffset.Now,
                appVersion = ApplicationVersionInfo.Version,
                product = ZALDEREL.Checklist.Domain.ProductProfiles.Current.Id,
                processId = Environment.ProcessId,
                runtimePhase = ClientLifecycleEvent.ClientReady.ToString(),
                todayTaskCount = tasks,
                completedTaskCount = completed,
                hasEmployeeToday = employeeToday,
                todayTaskWorkspaceVisible = visible
            }));

    /// <summary>
    /// The lock covers both attempts. If the logs directory fails, the record goes to a fixed temp
    /// subfolder, and if that fails too, it is dropped silently.
    /// </summary>
    private static void Write(string file, string json)
    {
        lock (WriteGate)
        {
            try
            {
                DurableAppend(ApplicationDataPaths.LogsDirectoryPath, file, json);
            }
            catch
            {
                try { DurableAppend(Path.Combine(Path.GetTempPath(), "Mirinor-SafeCrashCapture"), file, json); } catch { }
            }
        }
    }
    /// <summary>
    /// Once the file is larger than 8 MiB (8,388,608 bytes), it is renamed with a .previous suffix,
    /// replacing any older one, so two generations remain. The size is checked before appending, so
    /// one record can push the file past the limit. WriteThrough and Flush(true) push the bytes to
    /// disk before returning, and FileShare.Read lets readers follow the file.
    /// </summary>
    internal static void DurableAppend(string directory, string file, string json)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, file);
        if (File.Exists(path) && new FileInfo(path).Length > 8 * 1024 * 1024)
        {
            File.Move(path, $"{path}.previous", true);
        }
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 4096, FileOptions.WriteThrough);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json + Environment.NewLine);
        stream.Write(bytes);
        stream.Flush(true);
    }
    /// <summary>
    /// Walks the chain depth-first on an explicit stack. Aggregate inner exceptions are pushed in
    /// reverse so they pop in their original order. Reference-equality tracking skips exceptions
    /// already seen, which ends cycles, and at most 64 distinct exceptions are yielded.
    /// </summary>
    private static IEnumerable<Exception> ExceptionChain(Exception exception)
    {
        var pending = new Stack<Exception>();
        var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        pending.Push(exception);
        while (pending.TryPop(out var current) && visited.Count < 64)
        {
            if (!visited.Add(current)) continue;
            yield return current;
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions.Reverse()) pending.Push(inner);
            }
            else if (current.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }
    }
}
