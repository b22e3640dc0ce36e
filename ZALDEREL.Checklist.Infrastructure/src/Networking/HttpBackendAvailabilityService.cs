/*
 * Probes the backend's system-info endpoint and turns the outcome into a BackendAvailabilityResult
 * with a status, the server-reported versions and time, and a message. The request runs under a
 * token linked to the caller's token and cancelled after the configured RequestTimeout. Each
 * handled outcome records one label on a NetworkRequestDiagnostic made for this check. A
 * non-success code, an empty body, a timeout or a general transport error all map to
 * TransportFailure. A TLS failure, malformed JSON or a protocol mismatch each get their own
 * status. Caller cancellation and other exception types propagate.
 */
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.System;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>Проверка availability и совместимости API-протокола с безопасной классификацией ошибок.</summary>
public sealed class HttpBackendAvailabilityService : IBackendAvailabilityService
{
    private readonly HttpClient httpClient;
    private readonly BackendClientOptions options;
    /// <summary>
    /// May be null; it is passed to NetworkRequestDiagnostic as is.
    /// </summary>
    private readonly INetworkDiagnosticLog? diagnosticLog;

    public HttpBackendAvailabilityService(
        HttpClient httpClient,
        BackendClientOptions options,
        INetworkDiagnosticLog? diagnosticLog = null)
    {
        this.httpClient = httpClient;
        this.options = options;
        this.diagnosticLog = diagnosticLog;
    }

    public async Task<BackendAvailabilityResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var diagnostic = new NetworkRequestDiagnostic(diagnosticLog, "backend-availability", "system-info");
        // Linking keeps caller cancellation working while adding the timeout. Disposing the source
        // at the end of the method releases its timer.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(options.RequestTimeout);
        try
        {
            // The relative path is resolved against the HttpClient's BaseAddress, so the client
            // needs one set.
            using var response = await httpClient.GetAsync("/api/system/info", timeoutSource.Token);
            // Any non-2xx code, such as 503, becomes TransportFailure with the code in the
            // message, and the body is not read.
            if (!response.IsSuccessStatusCode)
            {
                diagnostic.Record("http-failure", (int)response.StatusCode, null);
                return Unavailable($"Backend вернул HTTP {(int)response.StatusCode}.");
            }

            var payload = await response.Content.ReadFromJsonAsync<SystemInfoResponse>(timeoutSource.Token);
            // A body of literal JSON null deserializes to null and ends up here.
            if (payload is null)
            {
                diagnostic.Record("empty-response", (int)response.StatusCode, null);
                return Unavailable("Backend вернул пустой ответ.");
            }

            // Versions must match exactly. Server version 2 against expected 1 gives
            // IncompatibleProtocol, but the server's versions and time are still returned.
            if (payload.ApiProtocolVersion != options.ExpectedProtocolVersion)
            {
                diagnostic.Record("incompatible-protocol", (int)response.StatusCode, null);
                return new BackendAvailabilityResult(
                    BackendAvailabilityStatus.IncompatibleProtocol,
                    payload.ApiProtocolVersion,
                    payload.ServerApplicationVersion,
                    payload.ServerTimeUtc,
                    "Версия API-протокола "
                        + $"{payload.ApiProtocolVersion} несовместима с ожидаемой "
                        + $"версией {options.ExpectedProtocolVersion}.");
            }

            diagnostic.Record("success", (int)response.StatusCode, null);
            return new BackendAvailabilityResult(
                BackendAvailabilityStatus.Available,
                payload.ApiProtocolVersion,
                payload.ServerApplicationVersion,
                payload.ServerTimeUtc,
                null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            diagnostic.Record("timeout", null, "RequestTimeout");
            return Unavailable("Превышено время ожидания ответа backend.");
        }
        catch (HttpRequestException exception)
            when (exception.HttpRequestError == HttpRequestError.SecureConnectionError ||
                exception.InnerException is AuthenticationException)
        {
            diagnostic.Record("certificate-failure", null, NetworkRequestDiagnostic.Category(exception));
            return new BackendAvailabilityResult(
                BackendAvailabilityStatus.CertificateFailure,
                null,
                null,
                null,
                "Не удалось подтвердить защищённое соединение с backend.");
        }
        catch (HttpRequestException exception)
        {
            diagnostic.Record("transport-failure", null, NetworkRequestDiagnostic.Category(exception));
            return Unavailable("Backend недоступен.");
        }
        catch (JsonException)
        {
            diagnostic.Record("malformed-response", null, nameof(JsonException));
            return new BackendAvailabilityResult(
                BackendAvailabilityStatus.MalformedResponse,
                null,
                null,
                null,
                "Backend вернул некорректный ответ.");
        }
    }

    /// <summary>
    /// Yields TransportFailure with no versions or server time, only the message.
    /// </summary>
    private static BackendAvailabilityResult Unavailable(string message) =>
        new(BackendAvailabilityStatus.TransportFailure, null, null, null, message);
}
