using System.Text;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Contracts.Telemetry;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Diagnostics;

/// <summary>
/// Keeps technical events in time order, in memory and in one JSON-lines file, until a delivered
/// snapshot acknowledges them. Nothing here throws to the caller: a file that cannot be read or
/// written leaves the queue working in memory.
/// </summary>
public sealed class BoundedTechnicalDiagnosticQueue : ITechnicalDiagnosticQueue
{
    public const string FileName = "technical-diagnostics.jsonl";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly List<TechnicalDiagnosticEvent> _events = [];
    private readonly TimeProvider _timeProvider;
    private readonly TechnicalDiagnosticQueueOptions _options;
    private readonly string _filePath;

    public BoundedTechnicalDiagnosticQueue(
        TimeProvider timeProvider,
        TechnicalDiagnosticQueueOptions options)
        : this(timeProvider, options, null)
    {
    }

    internal BoundedTechnicalDiagnosticQueue(
        TimeProvider timeProvider,
        TechnicalDiagnosticQueueOptions options,
        string? filePath)
    {
        _timeProvider = timeProvider;
        _options = options;
        _filePath = filePath ?? Path.Combine(ApplicationDataPaths.LogsDirectoryPath, FileName);
        Load();
    }

    /// <summary>
    /// The time is stored with a zero offset, as the snapshot needs it. An event whose code,
    /// component and operation match a kept one less than the window apart is dropped.
    /// </summary>
    public void Record(TechnicalDiagnosticEvent diagnosticEvent)
    {
        var stamped = diagnosticEvent with { TimestampUtc = diagnosticEvent.TimestampUtc.ToUniversalTime() };
        lock (_gate)
        {
            Prune(_timeProvider.GetUtcNow());
            if (_events.Any(kept => IsDuplicate(kept, stamped)))
            {
                return;
            }

            _events.Insert(_events.FindLastIndex(kept => kept.TimestampUtc <= stamped.TimestampUtc) + 1, stamped);
            if (_events.Count > _options.MaximumEvents)
            {
                _events.RemoveRange(0, _events.Count - _options.MaximumEvents);
            }

            Save();
        }
    }

    /// <summary>
    /// Fatal events are crashes; errors and warnings count as errors. The last code and time are
    /// the newest event's, or null when nothing is kept.
    /// </summary>
    public TechnicalErrorSummary Summarize(DateTimeOffset now)
    {
        lock (_gate)
        {
            Prune(now);
            var crashes = _events.Count(kept => kept.Severity == "fatal");
            var last = _events.LastOrDefault();
            return new TechnicalErrorSummary(crashes, _events.Count - crashes, last?.ErrorCode!, last?.TimestampUtc);
        }
    }

    public void Acknowledge(DateTimeOffset throughUtc)
    {
        lock (_gate)
        {
            if (_events.RemoveAll(kept => kept.TimestampUtc <= throughUtc) > 0)
            {
                Save();
            }
        }
    }

    private bool IsDuplicate(TechnicalDiagnosticEvent kept, TechnicalDiagnosticEvent candidate) =>
        kept.ErrorCode == candidate.ErrorCode &&
        kept.Component == candidate.Component &&
        kept.Operation == candidate.Operation &&
        (candidate.TimestampUtc - kept.TimestampUtc).Duration() < _options.DeduplicationWindow;

    private void Prune(DateTimeOffset now) =>
        _events.RemoveAll(kept => kept.TimestampUtc <= now - _options.Retention);

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return;
            }

            foreach (var line in File.ReadLines(_filePath))
            {
                try
                {
                    if (JsonSerializer.Deserialize<TechnicalDiagnosticEvent>(line, JsonOptions) is { ErrorCode: not null, Component: not null, Operation: not null, Severity: not null } stored)
                    {
                        _events.Add(stored);
                    }
                }
                catch (JsonException)
                {
                    // A torn or foreign line is skipped; the rest of the file still counts.
                }
            }

            _events.Sort((left, right) => left.TimestampUtc.CompareTo(right.TimestampUtc));
            Prune(_timeProvider.GetUtcNow());
            if (_events.Count > _options.MaximumEvents)
            {
                _events.RemoveRange(0, _events.Count - _options.MaximumEvents);
            }
        }
        catch
        {
            _events.Clear();
        }
    }

    /// <summary>
    /// Rewrites the whole file through a side file. The newest events that fit under
    /// MaximumFileBytes are written; older ones stay only in memory.
    /// </summary>
    private void Save()
    {
        try
        {
            var lines = new List<string>();
            long bytes = 0;
            for (var index = _events.Count - 1; index >= 0; index--)
            {
                var line = JsonSerializer.Serialize(_events[index], JsonOptions) + "\n";
                bytes += Encoding.UTF8.GetByteCount(line);
                if (bytes > _options.MaximumFileBytes)
                {
                    break;
                }

                lines.Add(line);
            }

            lines.Reverse();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
            var temporaryPath = _filePath + ".tmp";
            File.WriteAllText(temporaryPath, string.Concat(lines), new UTF8Encoding(false));
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        catch
        {
            // Diagnostics never fail the operation that reports them.
        }
    }
}
