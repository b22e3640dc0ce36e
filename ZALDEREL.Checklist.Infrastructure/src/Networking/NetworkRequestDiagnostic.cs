using System.Diagnostics;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>
/// Times one backend request from its creation and writes its outcome to the network diagnostic
/// log: names and codes only, never an address, body or token.
/// </summary>
internal sealed class NetworkRequestDiagnostic(INetworkDiagnosticLog? log, string area, string operation)
{
    private readonly long _started = Stopwatch.GetTimestamp();

    public void Record(string outcome, int? httpStatus, string? category = null) =>
        (log ?? NullNetworkDiagnosticLog.Instance).Write(new NetworkDiagnosticEvent(
            operation,
            area,
            "request",
            1,
            (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds,
            outcome,
            httpStatus,
            null,
            category));

    /// <summary>
    /// The transport's own error kind, such as ConnectionError or NameResolutionError, else the
    /// exception type.
    /// </summary>
    public static string Category(Exception exception) =>
        exception is HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } request
            ? request.HttpRequestError.ToString()
            : exception.GetType().Name;
}
